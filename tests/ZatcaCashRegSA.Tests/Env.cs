using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using FrontHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZatcaCashRegSA.Configuration.DI;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// Shared set-up: the server stand-ins on the ports of the shipped settings, an emptied store,
    /// and the plug-in's services joined by its own host builder on the host stand-in's services.
    /// </summary>
    internal static class Env
    {
        public static readonly StandInServers Servers = new StandInServers { Log = null };
        public static readonly CashRegisterInfo Register = new CashRegisterInfo { Id = Guid.NewGuid(), SessionNumber = 7 };

        static Env()
        {
            var settings = SettingsService.Load();
            Servers.Start(new Uri(settings.ZatcaUrl).Port, new Uri(settings.EInvoiceUrl).Port);
        }

        /// <summary>The shipped settings and an empty store.</summary>
        public static SettingsService Reset()
        {
            var settings = SettingsService.Load();
            using (var db = new PluginDbContext())
            {
                db.Database.CreateIfNotExists();
                db.Database.ExecuteSqlCommand("DELETE FROM EInvoices; DELETE FROM Orders; DELETE FROM QRRecords");
            }
            return settings;
        }

        /// <summary>The plug-in's services as its start joins them, not started; host output goes to output.</summary>
        public static IServiceProvider Services(TextWriter output = null, Action<SettingsService> configure = null)
        {
            PluginContext.Operations = new HostOperations(output ?? TextWriter.Null);
            PluginContext.Notifications = new HostNotifications();
            PluginContext.Log = new HostLog(TextWriter.Null, false);
            PluginContext.Integration = new HostIntegration();
            var settings = Reset();
            configure?.Invoke(settings);
            return PluginHostBuilder.Build(settings).Services;
        }

        public static T Hosted<T>(this IServiceProvider services) => services.GetServices<IHostedService>().OfType<T>().Single();

        public static T Get<T>(this IServiceProvider services) => services.GetRequiredService<T>();

        /// <summary>Prints the cheque through the processor and gives the QR text of its markup.</summary>
        public static string Print(this ZatcaChequeTaskProcessor processor, ChequeTask cheque, TextWriter output = null)
            => processor.BeforeDoChequeAction(cheque, Register, null, new ViewManager(output ?? TextWriter.Null)).AfterCheque[0].Markup?.Value;

        /// <summary>One pass of the background loop, run here rather than on its timer.</summary>
        public static void Pass(this IHostedService service)
            => service.GetType().GetMethod("BackgroundRoutine", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

        /// <summary>The sample sale (two items, one discounted, cash and card) as a new order.</summary>
        public static ChequeTask Cheque() => Sample<ChequeTask>("sale.json", c => c.OrderId = Guid.NewGuid());

        public static PastOrder PastOrder(Guid orderId) => Sample<PastOrder>("pastorder.json", o => o.OrderId = orderId);

        public static T Sample<T>(string file, Action<T> change)
        {
            var value = JsonConvert.DeserializeObject<T>(File.ReadAllText(Path.Combine(FrontHost.Host.BaseDirectory, file)));
            change(value);
            return value;
        }

        /// <summary>Writes the value as JSON to a file for a host command.</summary>
        public static string Save(object value)
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, JsonConvert.SerializeObject(value));
            return path;
        }

        /// <summary>The values of a TLV QR code, in tag order.</summary>
        public static List<string> Tlv(string qr)
        {
            var bytes = Convert.FromBase64String(qr);
            var values = new List<string>();
            for (var i = 0; i < bytes.Length; i += 2 + bytes[i + 1])
                values.Add(Encoding.UTF8.GetString(bytes, i + 2, bytes[i + 1]));
            return values;
        }

        public static bool Wait(Func<bool> condition)
        {
            for (var i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(200);
            return condition();
        }
    }

    /// <summary>The plug-in started by the host stand-in, driven by the host's commands.</summary>
    internal sealed class Front : IDisposable
    {
        private readonly StringWriter _output = new StringWriter();
        public readonly StringWriter Log = new StringWriter();
        public readonly FrontHost.Host Host;

        public Front(bool reset = true)
        {
            if (reset)
                Env.Reset();
            Host = new FrontHost.Host(null, _output, Log);
        }

        /// <summary>Runs the commands and gives what the host printed for them.</summary>
        public string Run(params string[] commands)
        {
            var start = _output.GetStringBuilder().Length;
            foreach (var command in commands)
                Host.Execute(command);
            return _output.ToString().Substring(start);
        }

        public void Dispose() => Host.Dispose();
    }
}
