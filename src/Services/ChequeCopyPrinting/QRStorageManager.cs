/*
 * Keeps QR code strings for orders in local storage and mirrors them to the e-invoice service.
 * GetQr reads local storage first and asks the service only when nothing is stored there. HasQr
 * checks both places. Synchronize, called on each background sender pass, pushes records not yet
 * sent and marks each one as sent only after its upload succeeds.
 */
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using System;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting
{
    internal class QRStorageManager : IQRStorageManager
    {
        private readonly ITalrodexEInvoiceClient _talrodexEInvoiceClient;
        private readonly IZatcaStorage _zatcaStorage;

        public QRStorageManager(ITalrodexEInvoiceClient talrodexEInvoiceClient,
            IZatcaStorage zatcaStorage)
        {
            _talrodexEInvoiceClient = talrodexEInvoiceClient;
            _zatcaStorage = zatcaStorage;
        }

        public void SaveQR(Guid orderId, string content)
        {
            PluginContext.Log.StartMethod();

            _zatcaStorage.AddOrUpdateQr(orderId, content);

            PluginContext.Log.FinishMethod();
        }

        public string? GetQr(Guid orderId)
        {
            PluginContext.Log.StartMethod();

            var qrString = GetFromStorage(orderId);

            // Only null triggers the service call. An empty stored string is returned as it is,
            // and a value fetched from the service is not saved locally.
            if (qrString == null)
            {
                qrString = GetFromApi(orderId);
            }

            PluginContext.Log.FinishMethod();

            return qrString;
        }

        public bool HasQr(Guid orderId)
        {
            PluginContext.Log.StartMethod();

            // A non-empty stored value short-circuits the check, so the service's FindQrCode is
            // called only when storage has nothing.
            var result = !string.IsNullOrEmpty(GetFromStorage(orderId)) || !string.IsNullOrEmpty(_talrodexEInvoiceClient.FindQrCode(orderId));

            PluginContext.Log.FinishMethod();

            return result;
        }

        public void Synchronize()
        {
            PluginContext.Log.StartMethod();

            var unsent = _zatcaStorage.GetNotSendedQrCodes();

            foreach (var qrRecord in unsent)
            {
                try
                {
                    _talrodexEInvoiceClient.SendQrCode(qrRecord.OrderId, qrRecord.Content);
                    // Marked only after the send succeeds. A failing record is logged, stays
                    // unsent and is tried again on the next call, while the remaining records
                    // continue.
                    _zatcaStorage.SetQrSent(qrRecord.OrderId, true);
                }
                catch (Exception ex)
                {
                    PluginContext.Log.DebugError($"Failed to send QR code for OrderId: {qrRecord.OrderId}. Error: {ex.Message}");
                }
            }

            PluginContext.Log.FinishMethod();
        }

        private string? GetFromStorage(Guid orderId)
        {
            PluginContext.Log.StartMethod();

            var qrCode = _zatcaStorage.GetQrCode(orderId);

            PluginContext.Log.FinishMethod();

            return qrCode;
        }

        private string? GetFromApi(Guid orderId)
        {
            PluginContext.Log.StartMethod();

            var qrCode = _talrodexEInvoiceClient.GetQrCode(orderId);

            PluginContext.Log.FinishMethod();

            return qrCode;
        }
    }
}
