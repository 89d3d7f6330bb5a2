using System;
using System.IO;
using System.Linq;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.PluginWindows;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Xunit;

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// What the plug-in's windows show: the queue and the warnings (as host messages, without WPF).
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
            Assert.Equal(new[] { "101 SALE 56.00", "205 REFUND 56.00" }, queue.Orders.Select(o => $"{o.OrderNumber} {o.OrderType} {o.ResultSum}"));

            processor.Print(Env.Cheque());
            queue.RefreshCommand.Execute(null);
            Assert.Equal(3, queue.Orders.Count);
        }

        [Fact]
        public void Warnings_ListEachProblem_NothingWhenAllIsWell()
        {
            var output = new StringWriter();
            var services = Env.Services(output);
            var warnings = services.Hosted<WarnigMessageService>();
            var settings = services.Get<SettingsService>();
            string Check()
            {
                output.GetStringBuilder().Clear();
                warnings.Pass();
                return output.ToString();
            }

            Assert.Equal("", Check());

            services.Hosted<ZatcaChequeTaskProcessor>().Print(Env.Cheque());
            settings.QueueLengthThreshold = 0;
            settings.FailedOrdersThreshold = 1;
            settings.FailedOrdersWindowMin = -1;
            var backlog = Check();
            Assert.Contains(string.Format(Language.ZatcaQueueWarning, 1), backlog);
            Assert.Contains(string.Format(Language.ZatcaFailWarning, 1, -1), backlog);

            settings.VatNumber = "123";
            settings.CertificatesFile = "missing.json";
            var critical = Check();
            Assert.Contains(Language.InvalidConfigWarning, critical);
            Assert.Contains(Language.CertificatesMissingWarning, critical);
            Assert.DoesNotContain(string.Format(Language.ZatcaQueueWarning, 1), critical);

            settings.EnableWarningMessage = false;
            Assert.Equal("", Check());
        }
    }
}
