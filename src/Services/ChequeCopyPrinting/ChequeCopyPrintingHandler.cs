/*
 * Adds an order's QR code to receipts printed after the operator chooses that order with the "Add
 * QR to receipt" button on the past-order screen. The button callback stores the order id, and the
 * before-format handler then appends QR markup built from that order's stored string to each
 * document formatted while an id is set. StartAsync puts the handler, the button and the
 * screen-change subscription into one CompositeDisposable, which StopAsync disposes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Reactive.Disposables;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Print;
using System.Xml.Linq;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Resources;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting
{
    internal partial class ChequeCopyPrintingHandler : IHostedService
    {
        private readonly IQRStorageManager _QRStorage;

        /// <summary>
        /// Written by the button callback and read by OnBeforeFormatDocument; while it is null no
        /// QR is added.
        /// </summary>
        private Guid? CurrentOrderId;

        private readonly TimeSpan ErrorMessageTimeout = TimeSpan.FromSeconds(5);
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public ChequeCopyPrintingHandler(IQRStorageManager qRStorage)
        {
            _QRStorage = qRStorage;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Add(PluginContext.Operations.RegisterBeforeFormatDocumentHandler(OnBeforeFormatDocument));
            _subscriptions.Add(PluginContext.Operations.AddButtonToPastOrderScreen("Add QR to receipt",
            callbackParams =>
            {
                CurrentOrderId = callbackParams.Item2.OrderId;
            }, null));
            _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(OnScreenChanged));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        private Document OnBeforeFormatDocument((Guid client, Document document) callbackParams)
        {
            // When no order is chosen, or no QR markup could be built, null is returned instead of
            // the document.
            if (CurrentOrderId == null)
                return null;

            var qrElement = GetQR(CurrentOrderId.Value);

            if (qrElement == null)
                return null;

            // The markup is changed in place, and the same document is returned.
            callbackParams.document.Markup.Add(qrElement);

            return callbackParams.document;
        }

        private XElement? GetQR(Guid orderId)
        {
            XElement? element = null;

            try
            {
                // Storage is asked first and the service second. A null or empty result both show
                // the not-found message.
                var qrString = _QRStorage.GetQr(orderId);

                if (string.IsNullOrEmpty(qrString))
                {
                    ShowError(Language.QRNotFound);
                    return null;
                }

                element = qrString.GenerateCheque();

                if (element == null)
                {
                    ShowError(Language.QRGenerateFailed);
                }
            }
            catch (Exception e)
            {
                // An exception from the lookup or from GenerateCheque is logged and shown, and
                // null is returned because element was never assigned.
                PluginContext.Log.Error("QR printing failed", e);
                ShowError(string.Format(Language.QRPrintFailed, e.Message));
            }

            return element;
        }

        private void ShowError(string message)
        {
            // Shown for five seconds under the "Zatca CR" title.
            PluginContext.Operations.AddErrorMessage(message, "Zatca CR", ErrorMessageTimeout);
        }
    }
}
