/*
 * Hooks into the cash register's cheque pipeline to add QR markup to cheques and to guard the
 * local database size. As a hosted service it registers itself as a cheque task processor on start
 * and unregisters on stop. Before each cheque it checks the database, builds invoice data from the
 * task and generates a QR from it and the device's shift data. It stores the QR by order id, then
 * supplies markup for the end of the cheque. Shift data is saved when a session opens and deleted
 * after the Z report; most other hooks do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Print;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Devices;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory;

namespace Resto.Front.Api.ZatcaCashRegSA.Processors
{
    internal sealed class ZatcaChequeTaskProcessor : IChequeTaskProcessor, IHostedService
    {
        readonly IShiftDataManager _shiftDataManager;
        readonly IZatcaInvoiceFactory _zatcaInvoiceFactory;
        readonly IQRStorageManager _QRStorage;
        readonly IZatcaQrGeneratorFactory _zatcaQrGeneratorFactory;
        readonly IDBSizeHandler _dBSizeHandler;

        /// <summary>
        /// Holds the registration returned by RegisterChequeTaskProcessor; disposing it in
        /// StopAsync removes the processor.
        /// </summary>
        readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public ZatcaChequeTaskProcessor(
            IShiftDataManager shiftDataManager,
            IZatcaInvoiceFactory zatcaInvoiceFactory,
            IZatcaQrGeneratorFactory zatcaQrGeneratorFactory,
            IQRStorageManager qRStorage,
            IDBSizeHandler dBSizeHandler
        )
        {
            PluginContext.Log.StartMethod();

            _shiftDataManager = shiftDataManager;
            _zatcaInvoiceFactory = zatcaInvoiceFactory;
            _zatcaQrGeneratorFactory = zatcaQrGeneratorFactory;
            _QRStorage = qRStorage;
            _dBSizeHandler = dBSizeHandler;

            PluginContext.Log.FinishMethod();
        }

        /// <summary>
        /// An over-limit database throws DeviceException from CheckDbSize before any QR work.
        /// Failures while building the QR are only logged, and the cheque gets no QR markup.
        /// </summary>
        public BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager)
        {
            PluginContext.Log.StartMethod();
            CheckDbSize(viewManager);

            // Stays empty if any step below throws, which makes GenerateCheque return no markup.
            string qr = String.Empty;

            BeforeDoChequeActionResult result = new BeforeDoChequeActionResult
            {
                BeforeCheque = new List<Document>(),
                AfterCheque = new List<Document>()
            };

            try
            {
                var invoice = chequeTask.ToStoredForm();
                var invoiceData = _zatcaInvoiceFactory.GenerateInvoiceData(invoice);
                var qrGenerator = _zatcaQrGeneratorFactory.GetQrGenerator();
                // Signing time comes from the local clock at this moment, not from the task's
                // operation time.
                var invoiceSigningTime = DateTime.Now.TruncateToSeconds();
                // Shift data is looked up per device; AfterOpenSession saves it and AfterZReport
                // deletes it.
                var shiftData = _shiftDataManager.GetShiftData(device);
                qr = qrGenerator.GetQR(invoice, invoiceData, invoiceSigningTime, shiftData);
                // Saved under the order id before the cheque is printed.
                _QRStorage.SaveQR(invoice.OrderId, qr);
            }
            catch(Exception ex)
            {
                PluginContext.Log.DebugError("Operation failed", ex);
            }

            (XElement afterCheque, XElement beforeCheque) = GenerateCheque(qr);

            // Both lists always get one document, even when its markup is null.
            result.AfterCheque.Add(new Document
            {
                Markup = afterCheque
            });
            // GenerateCheque never sets BeforeCheque, so this document always has null markup.
            result.BeforeCheque.Add(new Document
            {
                Markup = beforeCheque
            });

            PluginContext.Log.FinishMethod();

            return result;
        }

        /// <summary>
        /// Maps the handler's state to an action. Ok only logs. Warning shows a popup with the
        /// limit percentage and lets the operation continue. OverLimit throws DeviceException out
        /// of the calling hook. An unknown state is logged and allowed through.
        /// </summary>
        private void CheckDbSize(IViewManager viewManager)
        {
            DbSizeState state = _dBSizeHandler.CheckDBSizeState(out var dbState);
            switch (state)
            {
                case DbSizeState.Ok:
                    PluginContext.Log.DebugInfo($"DB size ({dbState.SizeInMB:F1} MB) is OK.");
                    break;

                case DbSizeState.Warning:
                    PluginContext.Log.DebugInfo($"DB size ({dbState.SizeInMB:F1}/{dbState.MaxSizeInMB:F1} MB) is in warning state.");
                    // For example, a LimitInPercent of 85.27 is formatted with F1 as 85.3.
                    viewManager.ShowOkPopup("Zatca CR", string.Format(Language.DBSizeWarningMessage, dbState.LimitInPercent.ToString("F1")));
                    break;

                case DbSizeState.OverLimit:
                    PluginContext.Log.DebugInfo($"DB size ({dbState.SizeInMB:F1}/{dbState.MaxSizeInMB:F1} MB) is over limit.");
                    throw new DeviceException(string.Format(Language.DBSizeOverLimitMessage, dbState.SizeInMB.ToString("F1"), dbState.MaxSizeInMB.ToString("F1")));

                default:
                    PluginContext.Log.DebugInfo($"DB size state is unknown.");
                    break;
            }
        }

        /// <summary>
        /// Only AfterCheque is ever filled. Both stay null when the QR is null or empty, or when
        /// its markup can't be built.
        /// </summary>
        private static (XElement AfterCheque, XElement BeforeCheque) GenerateCheque(string qr)
        {
            PluginContext.Log.StartMethod();

            (XElement AfterCheque, XElement BeforeCheque) result = (AfterCheque: null, BeforeCheque: null);

            if (string.IsNullOrEmpty(qr))
            {
                PluginContext.Log.DebugInfo("QR code not exist.");
                PluginContext.Log.FinishMethod();

                return result;
            }

            try
            {
                result.AfterCheque = qr.GenerateCheque();
                PluginContext.Log.DebugInfo("QRCode added to cheque.");
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError("QRCode can't be decoded", e);
            }

            PluginContext.Log.FinishMethod();
            return result;
        }

        /// <summary>
        /// Removes this device's shift data once the Z report closes the shift; the next
        /// AfterOpenSession saves it again.
        /// </summary>
        public void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager)
        {
            _shiftDataManager.DeleteShiftData(device);
        }

        /// <summary>Method called on hosted service start</summary>
        public Task StartAsync(CancellationToken cancellationToken)
        {
            // The returned disposable is kept so that StopAsync can unregister.
            _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(this));

            return Task.CompletedTask;
        }

        /// <summary>Method called when service stopped</summary>
        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscriptions?.Dispose();

            return Task.CompletedTask;
        }

        public void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager)
        {
        }

        public void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager)
        {
        }

        public void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
        }

        public void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        public void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Opening a session runs the same size check, so an over-limit database throws out of this
        /// hook too.
        /// </summary>
        public void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager)
        {
            PluginContext.Log.StartMethod();
            CheckDbSize(viewManager);
            PluginContext.Log.FinishMethod();
        }

        public void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager)
        {
            // Stores this device's shift data once the session is open; BeforeDoChequeAction reads
            // it for each QR.
            _shiftDataManager.SaveShiftData(device);
        }

        public void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

        public BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager)
        {
            // Correction tasks get no QR handling; null is returned instead of a result object.
            return null;
        }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager)
        {
        }

        /// <summary>
        /// Never assigned, so it always reads false.
        /// </summary>
        public bool IsPrimary { get; }

        public void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager)
        {
        }

    }
}
