/*
 * Runs a manual resend for a closed order. It rejects orders that are storned, deleted, non-fiscal
 * or without a non-zero item, builds a cheque task, stops if the queue storage or the QR storage
 * already knows the order, and checks the database size. It then generates invoice data and a QR
 * code from the task, the close time and the shift data, and saves the QR under the order id.
 * Every outcome, failures included, is reported to the user through view manager popups.
 */
using System;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting;
using Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Resources;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender
{
    /// <summary>
    /// Rebuilds the fiscal data of a closed order and stores its QR code once.
    /// </summary>
    internal class ClosedOrderResender : IClosedOrderResender
    {
        private readonly IPastOrderChequeTaskFactory _pastOrderChequeTaskFactory;

        private readonly IZatcaInvoiceFactory _zatcaInvoiceFactory;

        private readonly IZatcaQrGeneratorFactory _zatcaQrGeneratorFactory;

        private readonly IZatcaStorage _zatcaStorage;

        private readonly IQRStorageManager _qrStorage;

        private readonly IDBSizeHandler _dbSizeHandler;

        public ClosedOrderResender(
            IPastOrderChequeTaskFactory pastOrderChequeTaskFactory,
            IZatcaInvoiceFactory zatcaInvoiceFactory,
            IZatcaQrGeneratorFactory zatcaQrGeneratorFactory,
            IZatcaStorage zatcaStorage,
            IQRStorageManager qrStorage,
            IDBSizeHandler dbSizeHandler)
        {
            PluginContext.Log.StartMethod(".ctor");
            _pastOrderChequeTaskFactory = pastOrderChequeTaskFactory;
            _zatcaInvoiceFactory = zatcaInvoiceFactory;
            _zatcaQrGeneratorFactory = zatcaQrGeneratorFactory;
            _zatcaStorage = zatcaStorage;
            _qrStorage = qrStorage;
            _dbSizeHandler = dbSizeHandler;
            PluginContext.Log.FinishMethod(".ctor");
        }

        public void Resend(PastOrder pastOrder, IViewManager viewManager)
        {
            PluginContext.Log.StartMethod("Resend");
            try
            {
                // Each guard below shows its own popup and returns before anything is built or
                // stored.
                if (pastOrder.Storned || pastOrder.Deleted)
                {
                    PluginContext.Log.DebugInfo($"Order {pastOrder.OrderId} is storned or deleted, resend is not supported.");
                    viewManager.ShowOkPopup(
                        "Zatca CR",
                        string.Format(Language.ResendOrderNotSupported, pastOrder.Number),
                        null
                    );
                    return;
                }

                if (!IsFiscal(pastOrder))
                {
                    PluginContext.Log.DebugInfo($"Order {pastOrder.OrderId} has no fiscal receipt, resend is not supported.");
                    viewManager.ShowOkPopup(
                        "Zatca CR",
                        string.Format(Language.ResendOrderNotFiscal, pastOrder.Number),
                        null
                    );
                    return;
                }

                // An order whose items all have a zero discounted sum, for example only free
                // items, counts as empty, and so does a null item list.
                if (pastOrder.Items == null || !pastOrder.Items.Any(i => i.SumWithDiscounts != 0))
                {
                    PluginContext.Log.DebugInfo($"Order {pastOrder.OrderId} has no items with a non-zero sum, resend is not supported.");
                    viewManager.ShowOkPopup(
                        "Zatca CR",
                        string.Format(Language.ResendOrderEmpty, pastOrder.Number),
                        null
                    );
                    return;
                }

                // The OrderId of the stored-form task is the key for both the duplicate check and
                // the saved QR.
                var chequeTask = _pastOrderChequeTaskFactory.Create(pastOrder).ToStoredForm();
                PluginContext.Log.DebugInfo($"ChequeTask built from past order {pastOrder.OrderId}", chequeTask.ToJson());

                // The duplicate check runs before the size check, so an already processed order
                // never shows a size popup.
                if (IsAlreadyProcessed(chequeTask.OrderId, pastOrder.Number, viewManager))
                    return;

                if (!CheckDbSize(viewManager))
                    return;

                var invoiceData = _zatcaInvoiceFactory.GenerateInvoiceData(chequeTask);
                // The order's close time, cut to whole seconds, is the timestamp passed to the QR
                // generator, not the current time.
                var date = pastOrder.CloseTime.TruncateToSeconds();
                var shiftData = _pastOrderChequeTaskFactory.CreateShiftData(pastOrder);
                var qrCode = _zatcaQrGeneratorFactory.GetQrGenerator().GetQR(chequeTask, invoiceData, date, shiftData);
                _qrStorage.SaveQR(chequeTask.OrderId, qrCode);

                viewManager.ShowOkPopup(
                    "Zatca CR",
                    string.Format(Language.ResendOrderSuccess, pastOrder.Number),
                    null
                );
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError("Resend closed order failed", ex);
                // If the order is found in the queue storage, the message says the QR was not
                // saved; otherwise it says the resend failed. Both formats get the order number
                // and the exception message.
                var messageFormat = IsQueued(pastOrder.OrderId)
                    ? Language.ResendOrderQrNotSaved
                    : Language.ResendOrderFailed;
                viewManager.ShowErrorPopup(string.Format(messageFormat, pastOrder.Number, ex.Message), null);
            }
            finally
            {
                PluginContext.Log.FinishMethod("Resend");
            }
        }

        /// <summary>
        /// A write-off reason makes the order non-fiscal at once. Otherwise it needs at least one
        /// non-donation payment whose type prints a cheque and is not a write-off kind. A null
        /// payment list means non-fiscal.
        /// </summary>
        private static bool IsFiscal(PastOrder pastOrder)
        {
            if (!string.IsNullOrEmpty(pastOrder.WriteoffReason))
                return false;

            return pastOrder.Payments != null &&
                   pastOrder.Payments.Any(p => !p.IsDonation &&
                                               p.PaymentType != null &&
                                               p.PaymentType.PrintCheque &&
                                               p.PaymentType.Kind != PaymentTypeKind.Writeoff);
        }

        /// <summary>
        /// Returns true, which stops Resend, when either storage already knows the order or when
        /// the lookup itself throws, so an unknown state is handled like a processed order. The
        /// found case shows the already-processed popup; the error case shows an error popup.
        /// </summary>
        private bool IsAlreadyProcessed(Guid orderId, int orderNumber, IViewManager viewManager)
        {
            bool hasOrder;
            try
            {
                hasOrder = _zatcaStorage.HasOrder(orderId) || _qrStorage.HasQr(orderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError($"Can't check whether order {orderId} has already been processed", ex);
                viewManager.ShowErrorPopup(string.Format(Language.ResendOrderCheckFailed, orderNumber), null);
                return true;
            }

            if (hasOrder)
            {
                PluginContext.Log.DebugInfo($"Order {orderId} has already been processed.");
                viewManager.ShowOkPopup(
                    "Zatca CR",
                    string.Format(Language.ResendOrderAlreadyProcessed, orderNumber),
                    null
                );
            }

            return hasOrder;
        }

        /// <summary>
        /// Used only to pick the error message; a failed lookup counts as not queued and gives the
        /// generic failure text.
        /// </summary>
        private bool IsQueued(Guid orderId)
        {
            try
            {
                return _zatcaStorage.HasOrder(orderId);
            }
            catch (Exception ex)
            {
                PluginContext.Log.DebugError($"Can't check whether order {orderId} is queued", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false only for OverLimit, after an error popup showing the current and maximum
        /// size. Warning shows the fill percentage and returns true, and any other state passes
        /// silently.
        /// </summary>
        private bool CheckDbSize(IViewManager viewManager)
        {
            var dbSizeState = _dbSizeHandler.CheckDBSizeState(out var dbState);

            switch (dbSizeState)
            {
                case DbSizeState.Warning:
                    PluginContext.Log.DebugInfo($"DB size ({dbState.SizeInMB:F1}/{dbState.MaxSizeInMB:F1} MB) is in warning state.");
                    viewManager.ShowOkPopup("Zatca CR", string.Format(Language.DBSizeWarningMessage, dbState.LimitInPercent.ToString("F1")), null);
                    break;
                case DbSizeState.OverLimit:
                    PluginContext.Log.DebugInfo($"DB size ({dbState.SizeInMB:F1}/{dbState.MaxSizeInMB:F1} MB) is over limit.");
                    viewManager.ShowErrorPopup(string.Format(Language.DBSizeOverLimitMessage, dbState.SizeInMB.ToString("F1"), dbState.MaxSizeInMB.ToString("F1")), null);
                    return false;
            }

            return true;
        }
    }
}
