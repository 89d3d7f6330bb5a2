/*
 * Runs as a hosted background service that builds a status snapshot of the plugin and sends it to
 * the e-invoice service once per configured number of minutes. StartAsync starts a loop on a
 * linked cancellation token and returns at once, and StopAsync cancels that token. Each snapshot
 * combines three things: the network error count gathered through AddNetworkError, the expiry of
 * the two stored certificates, and the number of unfinished orders in local storage. Other threads
 * share the network error counter, so each report reads it once and later subtracts only the
 * amount that report covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ZatcaCashRegSA.Configuration.DI;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Lifecycle;
using Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.StateInfo
{
    internal class StateInfoReporter : IStateInfoReporter, IHostedService
    {
        private readonly TimeSpan _statusCheckDelay;
        private readonly SettingsService _settingsService;
        private readonly ITalrodexEInvoiceClient _talrodexEInvoiceClient;
        private readonly IKeyContainerManager _keyContainerManager;
        private readonly IZatcaStorage _zatcaStorage;
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// More than this many unfinished orders marks the ZATCA status as failed, so exactly five
        /// still counts as success.
        /// </summary>
        private const int MaxQueuedOrders = 5;

        /// <summary>
        /// Callers of AddNetworkError on other threads increment this through Interlocked; it is
        /// volatile so the background loop reads the current value.
        /// </summary>
        private volatile int _networkErrorCounter;
        /// <summary>
        /// Snapshot of the counter taken while a report is built and later subtracted from it; only
        /// the background loop writes it.
        /// </summary>
        private int _reportedNetworkErrors;

        public StateInfoReporter(SettingsService settingsService, ITalrodexEInvoiceClient talrodexEInvoiceClient,
            IKeyContainerManager keyContainerManager, IZatcaStorage zatcaStorage)
        {
            _settingsService = settingsService;
            _talrodexEInvoiceClient = talrodexEInvoiceClient;
            _keyContainerManager = keyContainerManager;
            _zatcaStorage = zatcaStorage;
            // The interval is read once here, so a settings change affects only a new instance.
            _statusCheckDelay = TimeSpan.FromMinutes(_settingsService.HelthCheckIntervalMin);
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The loop is not awaited: it runs in the background and StartAsync completes
            // immediately.
            Task.Run(() => BackgroundRoutine(_cancellationTokenSource.Token), _cancellationTokenSource.Token);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // If StartAsync never ran, the source is null and both calls are skipped.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            return Task.CompletedTask;
        }

        private async Task BackgroundRoutine(CancellationToken cToken)
        {
            while (!cToken.IsCancellationRequested) // Cancel signal
            {
                try
                {
                    ReportPluginStatus();
                }
                catch (Exception e)
                {
                    // A failed report is only logged, so the loop keeps going and tries again
                    // after the next delay. If building throws, the subtraction is skipped and
                    // those errors stay counted for the next report.
                    PluginLog.DebugError(PluginContext.Log, $"Plugin status report failed", e);
                }

                // Cancellation during the wait throws out of the loop rather than being seen by
                // the while condition, and that ends the routine.
                await Task.Delay(_statusCheckDelay, cToken);
            }
        }

        private void ReportPluginStatus()
        {
            var pluginStatus = BuildPluginStatusData();
            _talrodexEInvoiceClient.SendPluginStatus(pluginStatus);
            // The errors this report counted are taken off, so each report covers only errors since
            // the previous one, and those added while it was built or sent go into the next.
            Interlocked.Add(ref _networkErrorCounter, -_reportedNetworkErrors);
        }

        public void AddNetworkError()
        {
            Interlocked.Increment(ref _networkErrorCounter);
        }

        private PluginStatusData BuildPluginStatusData()
        {
            string pluginStatus = GetPluginStatus(out var errorReason);
            string zatcaStatus = GetOrdersStatus(out var ordersErrorReason);
            // The order message may be null here; null and empty entries are dropped when the
            // reasons are joined with "; " below.
            errorReason.Add(ordersErrorReason);
            // DateTime.MinValue means the certificate is missing or unreadable and is sent as
            // null; any other date is sent in the round-trip "o" format.
            DateTime expirationDate = GetExpirationDate(_keyContainerManager.Certificates?.ZatcaCsId);
            return new PluginStatusData
            {
                Name = PluginContext.Operations.GetHostTerminalsGroup().Name,
                FrontVersion = PluginContext.Integration.GetApplicationVersion(),
                PluginVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                FiscalizationTokenExpires = expirationDate == DateTime.MinValue ? null : expirationDate.ToString("o"),
                PluginStatus = pluginStatus,
                ZatcaStatus = zatcaStatus,
                ErrorReason = string.Join("; ", errorReason.Where(s => !string.IsNullOrEmpty(s)))
            };
        }

        private string GetPluginStatus(out List<string> errorMessages)
        {
            errorMessages = new List<string>();
            // Example: the counter is 3 here, so the report says 3 failures. If one more failure
            // arrives before the send completes, the counter becomes 4, and the later subtraction
            // leaves 1 for the next report.
            int networkErrors = _reportedNetworkErrors = _networkErrorCounter;
            bool networkOk = networkErrors <= 0;
            if (!networkOk)
            {
                errorMessages.Add($"Background sending failed {networkErrors} time(s) since the last status report");
            }

            // Missing or unreadable certificates come back as DateTime.MinValue, which is before
            // now, so they are listed as bad too. With both absent, the message names Compliance
            // CSID and Production CSID.
            List<string> badCertificates = AllCertificateStates()
                .Where(e => e.Value <= DateTime.Now)
                .Select(e => e.Key)
                .ToList();
            bool certificatesOk = badCertificates.Count == 0;
            if (!certificatesOk)
            {
                errorMessages.Add($"Missing or expired certificate(s): {string.Join(", ", badCertificates)}");
            }

            // The plugin status is "success" only when there were no network errors and no bad
            // certificates.
            return networkOk && certificatesOk ? "success" : "failed";
        }

        private string GetOrdersStatus(out string errorMessage)
        {
            errorMessage = null;
            int count = _zatcaStorage.CountNotFinishedOrders();
            // Example: 6 unfinished orders gives "6 order(s) not sent to ZATCA" and "failed".
            if (count > MaxQueuedOrders)
            {
                errorMessage = $"{count} order(s) not sent to ZATCA";
                return "failed";
            }
            return "success";
        }

        private Dictionary<string, DateTime> AllCertificateStates()
        {
            return new Dictionary<string, DateTime>
            {
                ["Compliance CSID"] = GetExpirationDate(_keyContainerManager.Certificates?.ZatcaCsId),
                ["Production CSID"] = GetExpirationDate(_keyContainerManager.Certificates?.ZatcaProdId)
            };
        }

        /// <summary>
        /// Blank input and an exception from the key container manager both yield
        /// DateTime.MinValue, the marker that callers treat as missing; the exception is logged as
        /// a warning.
        /// </summary>
        private DateTime GetExpirationDate(string certificate)
        {
            if (string.IsNullOrWhiteSpace(certificate))
            {
                return DateTime.MinValue;
            }
            try
            {
                return _keyContainerManager.GetExpirationDateCertificate(certificate);
            }
            catch (Exception e)
            {
                PluginLog.DebugWarn(PluginContext.Log, $"Certificate expiration date could not be read: {e.Message}");
                return DateTime.MinValue;
            }
        }
    }
}
