/*
 * Each test queues cheques through ZatcaChequeTaskProcessor, runs one BackgroundSender pass, and
 * checks the store and Env.Servers. Entries in the Requests log end with the path and the answer
 * status, as in "single -> 200". The log may already hold earlier entries, so a test counts
 * matches before and after the pass.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.BackgroundSender;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Xunit;
using ZatcaParser;

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// The background loop against the ZATCA and back-office stand-ins.
    /// </summary>
    public class SenderTests
    {
        /// <summary>
        /// The lazy .*? stops at the first EmbeddedDocumentBinaryObject after the PIH ID, so the QR
        /// reference's object further on is never taken; Singleline lets the match cross line
        /// breaks.
        /// </summary>
        private static string Pih(string invoice) =>
            Regex.Match(invoice, @"<cbc:ID>PIH</cbc:ID>.*?<cbc:EmbeddedDocumentBinaryObject[^>]*>([^<]+)<", RegexOptions.Singleline).Groups[1].Value;

        [Fact]
        public void Reported_CompletesASaleAndItsRefund_KeepsThePihChain_SendsRecordsAndQr()
        {
            var services = Env.Services(configure: s => s.SaveXml = true);
            var processor = services.Hosted<ZatcaChequeTaskProcessor>();
            var store = services.Get<IZatcaStorage>();
            var sale = Env.Cheque();
            var refund = Env.Cheque();
            // The refund reuses the sale's OrderId, so both invoices share one id in the store and
            // on the servers.
            refund.OrderId = sale.OrderId;
            refund.IsRefund = true;
            var id = sale.OrderId.ToString();
            processor.Print(sale);
            var qr = processor.Print(refund);
            var reported = Env.Servers.Requests.Count(r => r.EndsWith("single -> 200"));

            services.Hosted<BackgroundSender>().Pass();

            // One pass reports both invoices, adding two 200 answers.
            Assert.Equal(reported + 2, Env.Servers.Requests.Count(r => r.EndsWith("single -> 200")));
            Assert.Equal(0, store.CountNotFinishedOrders());
            var saleInvoice = new XmlDocument();
            saleInvoice.Load(store.InvoiceFileName(sale));
            // The sale starts the chain from NullPIH. The invoice held on the server under the
            // shared id has the sale's hash as its PIH, so it is the refund, chained to the sale.
            Assert.Equal(ZatcaSignClass.NullPIH, Pih(saleInvoice.OuterXml));
            Assert.Equal(ZatcaSignClass.ValidateHash(saleInvoice), Pih(Env.Servers.ReportedInvoices[id]));
            Assert.True(File.Exists(store.InvoiceFileName(refund)));
            Assert.Equal("success", (string)Env.Servers.Orders[id]["status"]);
            Assert.Equal(0, store.CountNotSendedEInvoices());
            // The QR sent to the back office is the one printed for the refund.
            Assert.Equal(qr, Env.Servers.QrCodes[id]);
            Assert.Empty(store.GetNotSendedQrCodes());
        }

        [Fact]
        public void ReportedEarlier_CountsAsSuccess()
        {
            var services = Env.Services();
            var store = services.Get<IZatcaStorage>();
            var sender = services.Hosted<BackgroundSender>();
            services.Hosted<ZatcaChequeTaskProcessor>().Print(Env.Cheque());
            // This snapshot of the queued order is taken before the pass completes it.
            var queued = store.GetNotFinishedOrders().Single();
            sender.Pass();

            // The reported order is queued again, as when ZATCA's answer was lost.
            using (var db = new PluginDbContext())
            {
                var order = db.Orders.Find(queued.Id);
                order.Completed = false;
                // ChequeTask and Data are copied back from the snapshot, so the order is queued
                // again exactly as it was first queued.
                order.ChequeTask = queued.ChequeTask;
                order.Data = queued.Data;
                db.SaveChanges();
            }
            var conflicts = Env.Servers.Requests.Count(r => r.EndsWith("-> 409"));

            sender.Pass();

            // Reporting the same invoice again draws a 409, and the sender treats that as done,
            // leaving nothing queued or unsent.
            Assert.Equal(conflicts + 1, Env.Servers.Requests.Count(r => r.EndsWith("-> 409")));
            Assert.Equal(0, store.CountNotFinishedOrders());
            Assert.Equal(0, store.CountNotSendedEInvoices());
        }

        [Fact]
        public void Refused_StopsRetries_UntilReset_ItsErrorRecordIsSentButNotCompleted()
        {
            var services = Env.Services();
            var store = services.Get<IZatcaStorage>();
            var sender = services.Hosted<BackgroundSender>();
            var cheque = Env.Cheque();
            // A ResultSum of 99 gets the invoice refused with 400, as the counts below show.
            cheque.ResultSum = 99;
            services.Hosted<ZatcaChequeTaskProcessor>().Print(cheque);

            sender.Pass();

            // The refused order still counts as unfinished, but GetNotFinishedOrders no longer
            // returns it, so no pass retries it. The back office gets the status "failed", and the
            // stored e-invoice record keeps ValidationStatus ERROR.
            Assert.Equal(1, store.CountNotFinishedOrders());
            Assert.Empty(store.GetNotFinishedOrders());
            Assert.Equal("failed", (string)Env.Servers.Orders[cheque.OrderId.ToString()]["status"]);
            Assert.Equal("ERROR", store.GetNotSendedEInvoices().Single().ValidationStatus);

            // The reset puts the one stopped order back; the next pass reports it, is refused once
            // more, and the order stays unfinished.
            Assert.Equal(1, store.ResetStopRetry());
            var refusals = Env.Servers.Requests.Count(r => r.EndsWith("single -> 400"));
            sender.Pass();
            Assert.Equal(refusals + 1, Env.Servers.Requests.Count(r => r.EndsWith("single -> 400")));
            Assert.Equal(1, store.CountNotFinishedOrders());
        }

        [Fact]
        public void BackOfficeRefusal_KeepsTheRecordUnsent_AndTellsTheCashier()
        {
            var output = new StringWriter();
            // With a blank TerminalId, the back office refuses the records, and its message
            // reaches the cashier through the output given to Env.Services.
            var services = Env.Services(output, s => s.TerminalId = " ");
            services.Hosted<ZatcaChequeTaskProcessor>().Print(Env.Cheque());

            services.Hosted<BackgroundSender>().Pass();

            // The ZATCA step still completes the order; only the e-invoice record and the QR stay
            // unsent.
            Assert.Equal(0, services.Get<IZatcaStorage>().CountNotFinishedOrders());
            Assert.Equal(1, services.Get<IZatcaStorage>().CountNotSendedEInvoices());
            Assert.Single(services.Get<IZatcaStorage>().GetNotSendedQrCodes());
            Assert.Contains(string.Format(Language.EInvoiceSendFailed, "The Terminal-Id header is missing."), output.ToString());
        }
    }
}
