/*
 * Contract for the e-invoice service client. It adds or updates an invoice with its request,
 * response, fixed XML, shift and order data; sends invoices and plug-in status; and sends, gets
 * and finds QR codes by order id.
 */
using System;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using ZatcaParser.Dtos;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice
{
    public interface ITalrodexEInvoiceClient
    {
        void AddOrUpdateInvoice(ChequeTask chequeTask, bool isSuccess, ZatcaInvoiceRequest request, ZatcaInvoiceResponse response,
            string fixedXml, ShiftData shiftData, Order order, InvoiceData zatcaInvoiceData, string lastPIH);
        void SendInvoice(MenaServiceRequest request);
        void SendPluginStatus(PluginStatusData pluginStatusData);
        void SendQrCode(Guid orderId, string qrCode);
        string GetQrCode(Guid orderId);
        string FindQrCode(Guid orderId);
    }
}
