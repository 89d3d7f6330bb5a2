/*
 * Builds the InvoiceData for a cheque task. A refund or cancellation becomes a credit note,
 * anything else an invoice. It creates the ZatcaInvoice from the common config, delegates line
 * building to the line factory and maps payments to payment means. The payments keep their order:
 * cash first, then card. Any payment the mapper cannot code aborts the whole build with
 * PaymentActionFailedException, so no partial data is returned.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.CommonConfig;
using Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.PaymentTypeMapper;
using Resto.Front.Api.Exceptions;
using System.Collections.Generic;
using System.Linq;
using ZatcaParser;
using ZatcaParser.Invoice;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory
{
    internal class ZatcaInvoiceFactory : IZatcaInvoiceFactory
    {
        private readonly IInvoiceLineFactory _invoiceLineFactory;
        private readonly IZatcaCommonConfigFactory _zatcaConfigFactory;
        private readonly IPaymentTypeMapper _paymentTypeMapper;

        public ZatcaInvoiceFactory(
            IZatcaCommonConfigFactory zatcaConfigFactory,
            IInvoiceLineFactory invoiceLineFactory,
            IPaymentTypeMapper paymentTypeMapper)
        {
            _zatcaConfigFactory = zatcaConfigFactory;
            _invoiceLineFactory = invoiceLineFactory;
            _paymentTypeMapper = paymentTypeMapper;
        }

        public InvoiceData GenerateInvoiceData(ChequeTask chequeTask)
        {
            PluginLog.StartMethod(PluginContext.Log, nameof(GenerateInvoiceData));

            PluginLog.DebugInfo(PluginContext.Log, $"Order {chequeTask.OrderNumber}.");

            // Refund and cancellation share the credit-note type; this choice also selects the
            // return text for payment notes.
            var noteType = chequeTask.IsRefund || chequeTask.IsCancellation ? EnumNoteType.CreditNote : EnumNoteType.Invoice;
            var zatcaInvoice = new ZatcaInvoice(noteType, _zatcaConfigFactory.GetConfig());
            var invoiceLines = _invoiceLineFactory.GenerateInvoiceLines(chequeTask);
            var notePayment = Language.NotePaymentPay;
            if (noteType == EnumNoteType.CreditNote ||
                noteType == EnumNoteType.DebitNote)
                notePayment = Language.NotePaymentReturn;

            // Every payment mean of this cheque gets the same note text, pay or return.
            var payments = GetPaymentMeans(chequeTask, notePayment);
            // The guest name comes from the first sale. "Guest" is used when Sales is null or empty,
            // or that sale's GuestName is null.
            var guestName = chequeTask?.Sales?.FirstOrDefault()?.GuestName ?? "Guest";

            PluginLog.FinishMethod(PluginContext.Log, nameof(GenerateInvoiceData));

            return new InvoiceData
            {
                Invoice = zatcaInvoice,
                InvoiceLine = invoiceLines,
                NoteType = noteType,
                Payments = payments,
                GuestName = guestName
            };
        }

        private List<ZatcaPaymentMean> GetPaymentMeans(ChequeTask chequeTask, string notePayment)
        {
            PluginLog.StartMethod(PluginContext.Log, nameof(GetPaymentMeans));

            // The cash list is created first and card means are appended to it, so cash entries
            // always come first.
            var paymentMeans = GetPaymentMeans(chequeTask.CashPayments, notePayment);
            paymentMeans.AddRange(GetPaymentMeans(chequeTask.CardPayments, notePayment));

            PluginLog.FinishMethod(PluginContext.Log, nameof(GetPaymentMeans));

            return paymentMeans;
        }

        /// <summary>
        /// Overload for one payment collection; an empty collection gives an empty list.
        /// </summary>
        private List<ZatcaPaymentMean> GetPaymentMeans(IEnumerable<ChequePayment> payments, string notePayment)
        {
            PluginLog.StartMethod(PluginContext.Log, nameof(GetPaymentMeans));

            var paymentMeans = new List<ZatcaPaymentMean>();

            foreach (var payment in payments)
            {
                if (!_paymentTypeMapper.TryGetPaymentCode(payment, out int paymentCode))
                {
                    // The message includes the payment's name so the unmapped payment type can be
                    // identified.
                    throw new PaymentActionFailedException(string.Format(Language.PaymentTypeCodeNotFound, payment.Name), false);
                }

                paymentMeans.Add(new ZatcaPaymentMean
                {
                    CodeType = paymentCode,
                    NotePayment = notePayment
                });
            }

            PluginLog.FinishMethod(PluginContext.Log, nameof(GetPaymentMeans));

            return paymentMeans;
        }
    }
}
