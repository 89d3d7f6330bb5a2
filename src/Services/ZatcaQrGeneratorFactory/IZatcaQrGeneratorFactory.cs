/*
 * Contracts for getting a QR generator and for making a cheque's QR string from its invoice data,
 * issue time and shift data.
 */
using System;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory
{
    public interface IZatcaQrGeneratorFactory
    {
        IQrGenerator GetQrGenerator();
    }

    public interface IQrGenerator
    {
        string GetQR(ChequeTask chequeTask, InvoiceData invoiceData, DateTime issuedAt, ShiftData shiftData);
    }
}
