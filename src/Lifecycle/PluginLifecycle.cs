using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ZatcaCashRegSA.Attributes;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.PluginWindows;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA.Lifecycle
{
    /// <summary>
    /// What the plug-in does once at start: logs its build date, cleans the store up and starts
    /// the WPF dispatcher; the dispatcher is shut down on stop.
    /// </summary>
    internal class PluginLifecycle : IHostedService
    {
        private readonly IZatcaStorage _zatcaStorage;
        private readonly SettingsService _settingsService;
        private bool _uiStarted;

        public PluginLifecycle(IZatcaStorage zatcaStorage, SettingsService settingsService)
        {
            _zatcaStorage = zatcaStorage;
            _settingsService = settingsService;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            var buildDate = typeof(PluginLifecycle).Assembly.GetCustomAttribute<BuildDateTimeAttribute>()?.BuildDateTime;
            PluginContext.Log.Info($"Zatca CR plug-in built {buildDate:dd.MM.yyyy} started.");

            // Completed orders with sent invoices older than the retention go, all but the newest of
            // them, which the next invoice's hash chain starts from; sent QR codes that old go too.
            var cutoff = DateTime.Now.AddDays(-_settingsService.StoreRetentionDays);
            var deletedOrders = _zatcaStorage.DeleteCompletedAndSentOrders(cutoff);
            _zatcaStorage.DeleteSentAndOldQr(cutoff);
            PluginContext.Log.DebugInfo($"Store cleanup before {cutoff:o}: {deletedOrders} order(s) deleted.");

            // Without WPF (e.g. on Mono) the plug-in goes on without its windows.
            try
            {
                UIDispatcher.InitializeUiDispatcher();
                _uiStarted = true;
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("WPF dispatcher can't start, plug-in windows are off", e);
            }

            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (_uiStarted)
                UIDispatcher.ShutdownUiDispatcher();
            return Task.CompletedTask;
        }
    }
}
