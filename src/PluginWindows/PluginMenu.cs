/*
 * Adds two buttons to the host's plug-ins menu when the plug-in host starts and removes them when
 * it stops. One button opens a window over the order storage and uploader; the other clears the
 * stop-retry marks and reports how many were cleared.
 */
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    /// <summary>
    /// The plug-in's entries in the host's plug-ins menu: the queue window and the reset of
    /// stopped retries.
    /// </summary>
    internal class PluginMenu : IHostedService
    {
        private readonly IZatcaStorage _zatcaStorage;
        private readonly IUploader _uploader;
        /// <summary>
        /// Holds both menu registrations. Once disposed, an Rx CompositeDisposable disposes
        /// anything added later at once, so this instance cannot be started again after StopAsync.
        /// </summary>
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        public PluginMenu(IZatcaStorage zatcaStorage, IUploader uploader)
        {
            _zatcaStorage = zatcaStorage;
            _uploader = uploader;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Zatca CR: orders queue", OnQueue));
            _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu("Zatca CR: retry stopped orders", OnResetStopRetry));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Dispose();
            return Task.CompletedTask;
        }

        private void OnQueue(IViewManager viewManager)
        {
            // The window gets the same storage and uploader singletons that the services use.
            UIDispatcher.ShowWindow<QueueView, QueueMvcProperties, object>(new QueueMvcProperties
            {
                Context = _zatcaStorage,
                HeaderText = "Orders waiting for ZATCA",
                Uploader = _uploader
            });
        }

        private void OnResetStopRetry(IViewManager viewManager)
        {
            var count = _zatcaStorage.ResetStopRetry();
            // The count is formatted into the localized ResetStopRetrySuccess text.
            viewManager.ShowOkPopup("Zatca CR", string.Format(Language.ResetStopRetrySuccess, count));
        }
    }
}
