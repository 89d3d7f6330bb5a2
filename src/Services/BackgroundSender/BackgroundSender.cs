/*
 * Runs a background loop that, with a 30-second wait between passes, reports unfinished orders to
 * ZATCA, resends pending e-invoice records and synchronizes stored QR codes. StartAsync starts
 * RunLoop on a worker task whose token is linked to the host's token. Each pass calls
 * BackgroundRoutine, and any exception it throws is logged and counted as a network error without
 * ending the loop. For each order, Send fills a SendAttempt step by step, and SendOrder's finally
 * block always gives whatever the attempt holds to the e-invoice client when phase 2 is on.
 * ProcessResponse turns rejected responses into exceptions, flags 400 and 413 as stop-retry, and
 * accepts a 409 duplicate as success.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting;
using Resto.Front.Api.ZatcaCashRegSA.Services.StateInfo;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO;
using Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ZatcaParser;
using ZatcaParser.Dtos;
using ZatcaParser.Exceptions;
using ZatcaParser.Extensions;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.BackgroundSender
{
    internal class BackgroundSender : IHostedService
    {
        /// <summary>
        /// Wait in seconds after each pass, failed or not, so a failing order is retried about
        /// every 30 seconds plus the time the pass itself takes.
        /// </summary>
        private const int RetryTimeoutSec = 30;
        /// <summary>
        /// Null until StartAsync runs, so StopAsync called before it does nothing; cancelling
        /// either this source or the token given to StartAsync stops the loop.
        /// </summary>
        private CancellationTokenSource? _cts;
        private readonly IUploader _uploader;
        private readonly IZatcaStorage _zatcaStorage;
        private readonly IXmlDataGenerator _xmlDataGenerator;
        private readonly IZatcaInvoiceFactory _zatcaInvoiceFactory;
        private readonly ITalrodexEInvoiceClient _eInvoiceClient;
        private readonly IStateInfoReporter _stateInfoReporter;
        private readonly IQRStorageManager _qrStorageManager;
        private readonly SettingsService _settingsService;

        public BackgroundSender(
            IXmlDataGenerator xmlDataGenerator,
            IZatcaStorage zatcaStorage,
            IUploader uploader,
            IZatcaInvoiceFactory zatcaInvoiceFactory,
            ITalrodexEInvoiceClient eInvoiceClient,
            SettingsService settingsService,
            IStateInfoReporter stateInfoReporter,
            IQRStorageManager qrStorageManager)
        {
            _xmlDataGenerator = xmlDataGenerator;
            _zatcaStorage = zatcaStorage;
            _uploader = uploader;
            _zatcaInvoiceFactory = zatcaInvoiceFactory;
            _settingsService = settingsService;
            _eInvoiceClient = eInvoiceClient;
            _stateInfoReporter = stateInfoReporter;
            _qrStorageManager = qrStorageManager;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The task is discarded, so StartAsync returns at once and nothing awaits RunLoop or
            // observes how it ends.
            _ = Task.Run(() => RunLoop(_cts.Token), _cts.Token);

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Only signals cancellation and does not wait: a BackgroundRoutine already running
            // takes no token and runs to its end before the loop sees the request.
            _cts?.Cancel();
            return Task.CompletedTask;
        }

        private async Task RunLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Send failures are caught per order and per invoice further down. An
                    // exception that reaches here aborts the rest of this pass, so later orders,
                    // the e-invoice records and the QR sync wait for the next pass.
                    BackgroundRoutine();
                }
                catch (Exception e)
                {
                    PluginContext.Log.DebugError(e.Message);
                    _stateInfoReporter.AddNetworkError();
                }

                // The delay observes the token, so a stop wakes the loop at once and ends RunLoop
                // with a TaskCanceledException instead of a normal exit.
                await Task.Delay(TimeSpan.FromSeconds(RetryTimeoutSec), ct).ConfigureAwait(false);
            }
        }

        private void BackgroundRoutine()
        {
            PluginContext.Log.StartMethod();

            var orders = _zatcaStorage.GetNotFinishedOrders();
            // Sorted by Id ascending because Send looks up the previous invoice hash by the
            // order's Id, so the lower Id goes first and the hash chain is built in that order.
            SendOrders(orders.OrderBy(x => x.Id));

            var invoices = _zatcaStorage.GetNotSendedEInvoices();

            SendInvoices(invoices);

            // Reached only when sending orders and invoices threw nothing that escaped, since each
            // step runs in sequence in the same pass.
            _qrStorageManager.Synchronize();

            PluginContext.Log.FinishMethod();
        }

        private void SendOrders(IEnumerable<DAL.Entities.Order> orders)
        {
            PluginContext.Log.StartMethod();

            // Count() enumerates the sorted sequence once and the foreach enumerates it again, so
            // the deferred OrderBy runs twice.
            PluginContext.Log.DebugInfo($"Orders to send: {orders.Count()}");
            foreach (var item in orders)
            {
                SendOrder(item);
            }

            PluginContext.Log.FinishMethod();
        }

        private void SendOrder(DAL.Entities.Order item)
        {
            // Both blobs are decoded outside the try. A corrupt payload therefore skips both Send
            // and the finally block and propagates to RunLoop, which ends the pass.
            var chequeTask = item.ChequeTask.FromJsonBinary<ChequeTask>();
            var shiftData = item.Data.FromJsonBinary<Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager.ShiftData>();

            // Collects each intermediate result as Send produces it. Fields for steps that were
            // never reached stay null.
            var attempt = new SendAttempt();

            try
            {
                Send(item, chequeTask, attempt);
            }
            catch (Exception e)
            {
                PluginContext.Log.DebugError(e.Message);
            }
            finally
            {
                // Runs after success and after failure alike. Fields Send never reached are still
                // null here despite the null-forgiving operators, and UpdatedOrder falls back to
                // the original order when CompleteOrder was not reached.
                if (_settingsService.EnablePhase2)
                {
                    _eInvoiceClient.AddOrUpdateInvoice(chequeTask,
                        attempt.IsSuccess,
                        attempt.Request!,
                        attempt.Result,
                        attempt.FixedXml!,
                        shiftData,
                        attempt.UpdatedOrder ?? item,
                        attempt.InvoiceData!,
                        attempt.PreviousInvoiceHash!);
                }
            }
        }

        private void Send(DAL.Entities.Order item, ChequeTask chequeTask, SendAttempt attempt)
        {
            // The hash stored on the order wins; storage is asked for the last hash by the order's
            // Id only when that value is null.
            attempt.PreviousInvoiceHash = item.PreviousInvoiceHash ?? _zatcaStorage.GetLastOrderHash(item.Id);
            attempt.InvoiceData = _zatcaInvoiceFactory.GenerateInvoiceData(chequeTask);
            // Builds the signed XML from the invoice data, the cheque, the order's creation time
            // and the previous hash; the result carries the signed document, its ZATCA hash and
            // the request headers.
            var xmlData = _xmlDataGenerator.GenerateXmlData(attempt.InvoiceData, chequeTask, item.CreatedAt, attempt.PreviousInvoiceHash);

            attempt.FixedXml = xmlData.SignedDocument;
            // A mismatch is only logged, and the request below still uses the newly computed hash.
            CheckHashMatchesGenerated(item, xmlData.ZatcaHash);

            attempt.Request = new ZatcaInvoiceRequest(EnumCommand.Reporting, xmlData.Headers)
            {
                InvoiceHash = xmlData.ZatcaHash,
                Uuid = chequeTask.OrderId.ToString(),
                Invoice = attempt.FixedXml!.Base64Encode(),
            };

            // Throws when there is no uploader to call. Otherwise the error object is kept for
            // ProcessResponse, and the response may be null when the body was unreadable.
            var (response, error) = _uploader?.SendDirectRequest<ZatcaInvoiceRequest, ZatcaInvoiceResponse>(attempt.Request!) ?? throw new Exception("Response not received.");
            attempt.Result = response;

            // ProcessResponse throws on every rejection, so the steps below run only for accepted
            // or already-reported invoices.
            ProcessResponse(item, attempt, error);

            // The order is completed with the hash that was just sent, and the returned order is
            // what AddOrUpdateInvoice later receives.
            attempt.UpdatedOrder = _zatcaStorage.CompleteOrder(chequeTask, attempt.Request.InvoiceHash);

            PluginContext.Log.DebugInfo($"Zatca order {item.Id} completed");

            if (_settingsService.SaveXml)
            {
                // IsSuccess is set only after this write, so an IO error here reports the attempt
                // as failed even though CompleteOrder has already run.
                File.WriteAllText(_zatcaStorage.InvoiceFileName(chequeTask), attempt.Request.Invoice.FromBase64());
            }

            attempt.IsSuccess = true;
        }

        private static void CheckHashMatchesGenerated(DAL.Entities.Order item, string hash)
        {
            // A null PIH skips the check; only a differing non-null value is logged.
            if (item.PIH is not null && item.PIH != hash)
            {
                PluginContext.Log.DebugError($"Zatca order {item.Id}: invoice hash differs from the one fixed at generation " +
                    $"({hash} vs {item.PIH}) — the invoice chain no longer matches what was generated");
            }
        }

        private void ProcessResponse(DAL.Entities.Order item, SendAttempt attempt, ErrorResponse? error)
        {
            // Null when there is no error object, so none of the status checks below match and
            // only the response body is judged.
            var status = error?.StatusCode;

            // ZATCA rejected the invoice definitively — resending it will never succeed, so
            // stop the retry loop
            if (status is HttpStatusCode.BadRequest or HttpStatusCode.RequestEntityTooLarge)
            {
                // Flagging happens before the error check below, so a 400 or 413 with error
                // entries both marks the order and still fails this attempt.
                _zatcaStorage.MarkOrderStopRetry(item);
                PluginContext.Log.DebugWarn($"Zatca order {item.Id} (OrderId {item.OrderId}) marked as StopRetry: " +
                    $"ZATCA returned {(int)status.Value} {status}. It will not be resent until retry is reset from the admin menu.");
            }

            // Any listed error fails the attempt before the 409 branch, so a Conflict carrying
            // error entries is never treated as a duplicate.
            if (error != null && error.Errors.Any())
            {
                throw new Exception(string.Join("\n", error.Errors));
            }

            if (attempt.Result is not { } result)
            {
                throw new Exception($"ZATCA returned {(int?)status} {status} without a readable response body.");
            }

            // Resubmitting an invoice ZATCA already accepted (e.g. its response was lost)
            // answers 409 Conflict (Duplicate invoice) — the invoice is already where it
            // needs to be, so treat the retry as a success instead of failing and retrying forever
            if (status == HttpStatusCode.Conflict)
            {
                // A 409 counts as success only when the body says the invoice was reported
                // earlier; otherwise the exception carries the validation messages or a generic
                // Conflict text.
                if (!result.IsReportedEarlier())
                {
                    throw new Exception(ConflictMessage(result));
                }

                PluginContext.Log.DebugInfo($"Zatca order {item.Id} (OrderId {item.OrderId}): invoice already reported earlier (409 Duplicate)");
                // The copy replaces the result that reaches AddOrUpdateInvoice, and the return
                // skips the NOT_REPORTED check.
                attempt.Result = result.AsSuccessfulCopy();
                return;
            }

            // A readable body with NOT_REPORTED is a failure even without an error object. The
            // comparison ignores case. Without validation results, the status is the message.
            if (string.Equals(result.ReportingStatus, "NOT_REPORTED", StringComparison.InvariantCultureIgnoreCase))
            {
                // Example: status "not_reported" with no validation results gives the message
                // "not_reported"; an empty ErrorMessages list gives an empty message, because
                // Select yields nothing and Join returns "".
                var errorMessages = result.ValidationResults?.ErrorMessages?.Select(x => x.Message) ?? new[] { result.ReportingStatus };
                throw new Exception(string.Join("\n", errorMessages));
            }
        }

        /// <summary>
        /// Example: messages "A" and "B" give "A\nB"; no messages, or a null list, give the
        /// fallback text with the reporting status.
        /// </summary>
        private static string ConflictMessage(ZatcaInvoiceResponse result)
            => result.ValidationResults?.ErrorMessages?.Select(x => x.Message).ToList() is { Count: > 0 } messages
                ? string.Join("\n", messages)
                : $"ZATCA returned 409 Conflict (reportingStatus {result.ReportingStatus})";

        private void SendInvoices(IEnumerable<DAL.Entities.EInvoice> invoices)
        {
            PluginContext.Log.StartMethod();

            foreach (var invoice in invoices)
            {
                PluginContext.Log.DebugInfo($"Try to send invoice: {invoice.Id}, for order: {invoice.Order.OrderId}");
                try
                {
                    // Sent on every pass until completed, so an invoice with ERROR status is sent
                    // again each pass.
                    var dto = invoice.RequestData.FromJson<MenaServiceRequest>();
                    _eInvoiceClient.SendInvoice(dto);
                    // The status checked is the stored one, read before this send, not anything
                    // SendInvoice returned.
                    if (!string.IsNullOrEmpty(invoice.ValidationStatus) &&
                        invoice.ValidationStatus.Equals("ERROR", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // Do not complete this invoice until validation errors are resolved
                        PluginContext.Log.DebugInfo($"Invoice {invoice.Id} validation status is {invoice.ValidationStatus}. Completion delayed");
                        continue;
                    }

                    // Reached only when SendInvoice did not throw and the stored status is not
                    // ERROR.
                    _zatcaStorage.CompleteEInvoice(invoice.Id);
                    PluginContext.Log.DebugInfo($"EInvoice {invoice.Id} completed");
                }
                catch (Exception ex)
                {
                    // The invoice stays uncompleted and is tried again on the next pass, while the
                    // loop moves on to the next invoice.
                    PluginContext.Log.DebugError($"Sending message failed", ex);
                }
            }

            PluginContext.Log.FinishMethod();
        }
    }
}
