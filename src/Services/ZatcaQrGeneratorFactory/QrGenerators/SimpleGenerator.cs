/*
 * Phase 1 QR generator: builds the QR string directly from the invoice and its lines, timestamped
 * with the cheque's OperationTime, with no signing or storage step.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using System;
using System.Linq;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory.QrGenerators
{
    internal class SimpleGenerator : IQrGenerator
    {
        public string GetQR(ChequeTask chequeTask, InvoiceData invoiceData, DateTime issuedAt, ShiftData shiftData)
        {
            PluginContext.Log.Info($"BeforeDoCheckAction :: Phase 1 started.");

            var qrString = invoiceData.Invoice.GenerateQrCodePhase1(invoiceData.InvoiceLine.ToList(), chequeTask.OperationTime);
            PluginContext.Log.Info($"BeforeDoCheckAction :: Phase 1 finished.");

            return qrString;
        }
    }
}
