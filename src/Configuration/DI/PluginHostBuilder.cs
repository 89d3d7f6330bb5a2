/*
 * Builds the plug-in's generic host from one SettingsService. Every service is registered as a
 * single shared instance, so the whole plug-in sees one storage, one HttpClient, one uploader and
 * one state reporter. Callers ask for an interface, and the container supplies the class behind
 * it, building its constructor arguments from the same registrations. Build only configures the
 * host: the returned IHost runs nothing until the caller starts it, and the Generic Host stops
 * hosted services in the reverse of the order they started.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Lifecycle;
using Resto.Front.Api.ZatcaCashRegSA.PluginWindows;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Services;
using Resto.Front.Api.ZatcaCashRegSA.Services.ChequeCopyPrinting;
using Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender;
using Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.CommonConfig;
using Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement;
using Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.PaymentTypeMapper;
using Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.VatMapper;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using Resto.Front.Api.ZatcaCashRegSA.Services.StateInfo;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice;
using Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.Configuration.DI
{
    /// <summary>
    /// Registers every service of the plug-in under the interface its callers take. Hosted
    /// services start in the order they are registered, the start-up tasks first.
    /// </summary>
    internal static class PluginHostBuilder
    {
        /// <summary>
        /// Each call makes a separate container, so two calls would give two sets of singletons,
        /// two HttpClients and two copies of every hosted service.
        /// </summary>
        public static IHost Build(SettingsService settings)
        {
            return new HostBuilder().ConfigureServices(services =>
            {
                // The caller's own SettingsService object is registered, so every service that
                // takes it reads the same instance the caller holds.
                services.AddSingleton(settings);
                services.AddSingleton<IZatcaStorage, ZatcaStorage>();
                services.AddSingleton<IDBSizeHandler, DBSizeHandler>();
                services.AddSingleton<IShiftDataManager, ShiftDataManager>();
                services.AddSingleton<IKeyContainerManager, KeyContainerManager>();
                services.AddSingleton<IZatcaCommonConfigFactory, ZatcaCommonConfigFactory>();
                services.AddSingleton<IVatMapper, VatMapper>();
                services.AddSingleton<IPaymentTypeMapper, PaymentTypeMapper>();
                services.AddSingleton<IInvoiceLineFactory, InvoiceLineFactory>();
                services.AddSingleton<IZatcaInvoiceFactory, ZatcaInvoiceFactory>();
                services.AddSingleton<IXmlDataGenerator, XmlDataGenerator>();
                services.AddSingleton<IZatcaQrGeneratorFactory, ZatcaQrGeneratorFactory>();
                services.AddSingleton<IQRStorageManager, QRStorageManager>();
                services.AddSingleton<IChequeSaleFactory, ChequeSaleFactory>();
                services.AddSingleton<IChequePaymentFactory, ChequePaymentFactory>();
                services.AddSingleton<IPastOrderChequeTaskFactory, PastOrderChequeTaskFactory>();
                services.AddSingleton<IClosedOrderResender, ClosedOrderResender>();
                services.AddSingleton(new HttpClient());
                services.AddSingleton<ITalrodexEInvoiceClient, TalrodexEInvoiceClient>();
                // The uploader is built here rather than by the container, so ZatcaUrl is read
                // once, when Build runs.
                services.AddSingleton<IUploader>(new ZatcaUploader(settings.ZatcaUrl));
                services.AddSingleton<StateInfoReporter>();
                // The interface resolves to the concrete singleton above, and the hosted-service
                // registration below reuses it too. AddHostedService<StateInfoReporter>() would
                // have made a second instance with its own state.
                services.AddSingleton<IStateInfoReporter>(sp => sp.GetRequiredService<StateInfoReporter>());

                services.AddHostedService<PluginLifecycle>();
                services.AddHostedService(sp => sp.GetRequiredService<StateInfoReporter>());
                services.AddHostedService<ZatcaChequeTaskProcessor>();
                // The class has the same name as its namespace, and that namespace has no using
                // above, hence the qualified name.
                services.AddHostedService<Services.BackgroundSender.BackgroundSender>();
                services.AddHostedService<ChequeCopyPrintingHandler>();
                services.AddHostedService<SendClosedOrderButton>();
                services.AddHostedService<WarnigMessageService>();
                services.AddHostedService<PluginMenu>();
            }).Build();
        }
    }
}
