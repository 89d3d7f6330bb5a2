/*
 * Runs a hosted background loop that periodically checks for problems and shows one warning window
 * when it finds any. StartAsync starts the loop on the thread pool and returns at once. The loop
 * checks immediately, then waits the interval from settings before the next pass. Each pass first
 * looks for critical problems: invalid settings or missing certificate ids. Only if there are none
 * does it check the stored order and e-invoice backlogs against thresholds from settings. Each
 * window message is assembled from localized texts in Language. StopAsync cancels the loop through
 * a shared token source.
 */
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.PluginWindows;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZatcaCashRegSA.Services
{
    /// <summary>
    /// Фоновый сервис, периодически проверяет настройки, сертификаты и очереди отправки заказов и e-invoice в ZATCA и, при наличии
    /// проблем или превышения пороговых значений, показывает окно предупреждения с текстом из <see cref="Language"/>.
    /// Реализован как hosted service. Период проверки
    /// управляется <see cref="SettingsService.WarningMessageIntervalMin"/>
    /// </summary>
    internal class WarnigMessageService : IHostedService
    {
        private readonly SettingsService _settingsService;
        private readonly DAL.IZatcaStorage _zatcaStorage;
        private readonly IKeyContainerManager _keyContainerManager;
        /// <summary>
        /// Created in StartAsync and linked to the host token, so either the host's token or
        /// StopAsync can end the loop.
        /// </summary>
        private CancellationTokenSource _cts;

        public WarnigMessageService(
            SettingsService settingsService,
            DAL.IZatcaStorage zatcaStorage,
            IKeyContainerManager keyContainerManager
            )
        {
            _settingsService = settingsService;
            _zatcaStorage = zatcaStorage;
            _keyContainerManager = keyContainerManager;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The task is discarded and not awaited, so host startup is not blocked; when
            // cancellation hits the delay, the loop ends with a cancellation exception nobody
            // observes.
            _ = Task.Run(() => RunLoop(_cts.Token), _cts.Token);
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // Null-conditional because StopAsync can run before StartAsync has created the source.
            _cts?.Cancel();
            return Task.CompletedTask;
        }

        private async Task RunLoop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                // A failing pass is logged with its message only, and the loop keeps going.
                try
                {
                    BackgroundRoutine();
                }
                catch (Exception ex)
                {
                    PluginLog.DebugError(PluginContext.Log, ex.Message);
                }

                // The interval is read again on every pass, so a changed setting takes effect from
                // the next wait onward.
                await Task.Delay(
                    TimeSpan.FromMinutes(_settingsService.WarningMessageIntervalMin),
                    ct)
                    .ConfigureAwait(false);
            }
        }

        private void BackgroundRoutine()
        {
            PluginLog.StartMethod(PluginContext.Log, nameof(BackgroundRoutine));

            // When warnings are disabled the loop still keeps running and waiting; each pass just
            // returns here.
            if (!_settingsService.EnableWarningMessage)
                return;

            // A shown critical warning skips the backlog check, so each pass opens at most one
            // window.
            if (TryShowCriticalWarning())
                return;

            TryShowBacklogWarning();
        }

        /// <summary>
        /// Проверяет состояние настроек и сертификатов. При обнаружении проблемы показывает окно
        /// предупреждения и возвращает <c>true</c>, чтобы не смешивать "критические" и queue-warning'и
        /// </summary>
        private bool TryShowCriticalWarning()
        {
            var messageBuilder = new StringBuilder();

            if (!_settingsService.IsValid)
                messageBuilder.AppendLine(Language.InvalidConfigWarning);

            if (!CertificatesRegistered())
                messageBuilder.AppendLine(Language.CertificatesMissingWarning);

            // An empty builder means neither check failed, so no window is shown.
            if (messageBuilder.Length <= 0)
                return false;

            messageBuilder.AppendLine(Language.WarningWindowMessage);
            ShowWarningWindow(messageBuilder.ToString());
            return true;
        }

        private bool CertificatesRegistered()
        {
            var certificates = _keyContainerManager.Certificates;
            // A null Certificates object counts as unregistered, and both ids must be present and
            // not whitespace.
            return !string.IsNullOrWhiteSpace(certificates?.ZatcaCsId)
                   && !string.IsNullOrWhiteSpace(certificates?.ZatcaProdId);
        }

        /// <summary>
        /// Проверяет пороги застоя очередей. Возвращает <c>true</c>, если было показано окно предупреждения
        /// </summary>
        private bool TryShowBacklogWarning()
        {
            var messageBuilder = new StringBuilder();

            AppendFailedSendsWarning(messageBuilder);
            AppendQueueLengthWarning(messageBuilder);

            if (messageBuilder.Length <= 0)
                return false;

            messageBuilder.AppendLine(Language.WarningWindowMessage);
            ShowWarningWindow(messageBuilder.ToString());
            return true;
        }

        private void AppendFailedSendsWarning(StringBuilder messageBuilder)
        {
            var warningTimeMin = _settingsService.FailedOrdersWindowMin;
            // Cutoff moment, for example 12:00 with a 30-minute window gives 11:30, passed to both
            // stale-count queries.
            var timeBorder = DateTime.Now - TimeSpan.FromMinutes(warningTimeMin);
            var warningCount = _settingsService.FailedOrdersThreshold;

            var countFailedOrders = _zatcaStorage.CountStaleNotFinishedOrders(timeBorder);
            // Inclusive comparison: with threshold 5, five stale orders already warn; one
            // threshold serves both orders and e-invoices.
            if (countFailedOrders >= warningCount)
                messageBuilder.AppendLine(string.Format(Language.ZatcaFailWarning, countFailedOrders, warningTimeMin));

            var countFailedInvoices = _zatcaStorage.CountStaleNotSendedEInvoices(timeBorder);
            if (countFailedInvoices >= warningCount)
                messageBuilder.AppendLine(string.Format(Language.EInvoicefailWarning, countFailedInvoices, warningTimeMin));
        }

        private void AppendQueueLengthWarning(StringBuilder messageBuilder)
        {
            var warningCount = _settingsService.QueueLengthThreshold;

            var queueLength = _zatcaStorage.CountNotFinishedOrders();
            // Strict comparison, unlike the stale checks: with threshold 5, a queue of 5 is silent
            // and 6 warns.
            if (queueLength > warningCount)
                messageBuilder.AppendLine(string.Format(Language.ZatcaQueueWarning, queueLength));

            var queueLengthEI = _zatcaStorage.CountNotSendedEInvoices();
            if (queueLengthEI > warningCount)
                messageBuilder.AppendLine(string.Format(Language.EInvoiceQueueWarning, queueLengthEI));
        }

        private static void ShowWarningWindow(string message)
        {
            UIDispatcher.ShowWindow<WarningMessageView, WarningMessageArgs, object>(
                new WarningMessageArgs
                {
                    Title = Language.WarningWindowTitle,
                    Message = message
                });
        }
    }
}
