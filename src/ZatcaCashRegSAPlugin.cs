using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ZatcaCashRegSA.Configuration.DI;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA
{
    /// <summary>
    /// The class the host creates: reads settings, creates the store when missing and starts the
    /// plug-in's services; Dispose stops them.
    /// </summary>
    public sealed class ZatcaCashRegSAPlugin : IFrontPlugin
    {
        private readonly IHost _host;

        public ZatcaCashRegSAPlugin()
        {
            PluginContext.Log.StartMethod(".ctor");
            var settings = SettingsService.Load();
            using (var db = new PluginDbContext())
            {
                db.Database.CreateIfNotExists();
            }

            _host = PluginHostBuilder.Build(settings);
            _host.StartAsync().GetAwaiter().GetResult();
            PluginContext.Log.FinishMethod(".ctor");
        }

        public void Dispose()
        {
            _host.StopAsync().GetAwaiter().GetResult();
            _host.Dispose();
        }
    }
}
