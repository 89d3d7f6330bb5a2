/*
 * Contract for keeping one QR content string per order id, with a Synchronize step.
 */
using System;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting
{
    public interface IQRStorageManager
    {
        void SaveQR(Guid orderId, string content);
        string GetQr(Guid orderId);
        bool HasQr(Guid orderId);
        void Synchronize();
    }
}
