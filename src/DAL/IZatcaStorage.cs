/*
 * Contract for the plug-in's local store of orders, e-invoices and QR codes. It is organised
 * around queues: reads and counts of what is not yet finished or sent, marks that take an item off
 * a queue, and deletions of entries older than a cutoff.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;

namespace Resto.Front.Api.ZatcaCashRegSA.DAL
{
    public interface IZatcaStorage
    {
        IEnumerable<Order> GetNotFinishedOrders();
        int CountNotFinishedOrders();
        int CountStaleNotFinishedOrders(DateTime cutoff);
        string GetLastOrderHash(int? beforeId = null);
        bool HasOrder(Guid orderId);
        Order CompleteOrder(ChequeTask chequeTask, string invoiceHash);
        void AddRequestBeforeSend(ChequeTask chequeTask, ShiftData shiftData, DateTime createdAt, string invoiceHash, string previousInvoiceHash);
        IEnumerable<EInvoice> GetNotSendedEInvoices();
        int CountNotSendedEInvoices();
        int CountStaleNotSendedEInvoices(DateTime cutoff);
        void CompleteEInvoice(int invoiceId);
        void AddOrUpdateEInvoice(Order order, string validationStatus, string invoiceData);
        int DeleteCompletedAndSentOrders(DateTime cutoff);
        string InvoiceFileName(ChequeTask chequeTask);
        string QRFileName(ChequeTask chequeTask);
        void AddOrUpdateQr(Guid orderId, string qrContent);
        string GetQrCode(Guid orderId);
        IEnumerable<QRRecord> GetNotSendedQrCodes();
        void SetQrSent(Guid orderId, bool isSent = true);
        void DeleteSentAndOldQr(DateTime cutoff);
        /// <summary>
        /// PluginMenu shows the result to the user as the number of orders reset.
        /// </summary>
        int ResetStopRetry();
        void MarkOrderStopRetry(Order order);
    }
}
