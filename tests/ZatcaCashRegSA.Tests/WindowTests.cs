/*
 * Checks what the plug-in's windows show and when a warning window is attempted, using services
 * built by Env and cheques printed through the hosted processor. The queue test prints cheques and
 * reads them back through QueueController. The warnings test calls Pass under different settings.
 * It treats a failure to load the window's assembly as proof that the window was attempted.
 * Finally it starts the background loop and reads the replaced log for that failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FrontHost;
using Resto.Front.Api;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.PluginWindows;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Services;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Xunit;

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// What the plug-in's windows show: the queue's rows, and when the warning window is attempted.
    /// </summary>
    public class WindowTests
    {
        [Fact]
        public void Queue_ListsQueuedOrdersByNumber_RefreshReloads()
        {
            var services = Env.Services();
            var processor = services.Hosted<ZatcaChequeTaskProcessor>();
            var refund = Env.Cheque();
            refund.OrderNumber = 205;
            refund.IsRefund = true;
            processor.Print(refund);
            processor.Print(Env.Cheque());

            var queue = new QueueController(new QueueMvcProperties { Context = services.Get<IZatcaStorage>(), HeaderText = "Queue" });
            // The refund is printed first but listed second. Rows come out sorted by order number:
            // 101 comes before 205.
            Assert.Equal(new[] { "101 SALE 56.00", "205 REFUND 56.00" }, queue.Orders.Select(o => $"{o.OrderNumber} {o.OrderType} {o.ResultSum}"));

            processor.Print(Env.Cheque());
            // The controller's rows do not change on their own. Only after RefreshCommand does the
            // third cheque appear, giving a count of 3.
            queue.RefreshCommand.Execute(null);
            Assert.Equal(3, queue.Orders.Count);
        }

        [Fact]
        public void Warnings_AttemptTheWindowForEachProblem_NothingWhenAllIsWell()
        {
            var services = Env.Services();
            var log = new StringWriter();
            // The log is replaced so that the loop's error can be read at the end. It is
            // synchronized because the loop writes to it from another thread.
            PluginContext.Log = new HostLog(TextWriter.Synchronized(log), false);
            var warnings = services.Hosted<WarnigMessageService>();
            var settings = services.Get<SettingsService>();
            // Where WPF can't load, the window's attempt fails the pass.
            bool Attempted()
            {
                // Only a TargetInvocationException wrapping FileNotFoundException counts as an
                // attempt. Any other exception propagates and fails the test.
                try { warnings.Pass(); }
                catch (TargetInvocationException e) when (e.InnerException is FileNotFoundException) { return true; }
                return false;
            }

            Assert.False(Attempted());

            services.Hosted<ZatcaChequeTaskProcessor>().Print(Env.Cheque());
            settings.QueueLengthThreshold = 1;
            // With one queued order, threshold 1 is not exceeded, but threshold 0 is.
            Assert.False(Attempted());
            settings.QueueLengthThreshold = 0;
            Assert.True(Attempted());
            settings.QueueLengthThreshold = 1;
            settings.FailedOrdersThreshold = 1;
            settings.FailedOrdersWindowMin = -1;
            // With the single order, FailedOrdersThreshold 1 triggers the window and 2 does not.
            Assert.True(Attempted());
            settings.FailedOrdersThreshold = 2;
            Assert.False(Attempted());

            var vatNumber = settings.VatNumber;
            settings.VatNumber = "123";
            Assert.True(Attempted());
            // The VAT number is restored so that the next case tests only the certificates file.
            settings.VatNumber = vatNumber;
            settings.CertificatesFile = "missing.json";
            Assert.True(Attempted());

            settings.EnableWarningMessage = false;
            // Disabling suppresses the window even though the certificates file is still missing.
            Assert.False(Attempted());

            // The loop logs the failed attempt.
            settings.EnableWarningMessage = true;
            warnings.StartAsync(CancellationToken.None);
            Assert.True(Env.Wait(() => log.ToString().Contains("ERROR Could not load file or assembly 'PresentationFramework")));
            warnings.StopAsync(CancellationToken.None);
        }
    }
}
