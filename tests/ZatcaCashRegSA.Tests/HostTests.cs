/*
 * Each test runs the plug-in inside a Front host, feeds it cashier commands as text through Run,
 * and checks both the text the host prints and what the servers in Env.Servers received. A Front
 * made with reset: false keeps the database and settings of the run before it. That lets a test
 * queue or seed data and then watch what the next start does with it. The tests read the plug-in's
 * storage through their own ZatcaStorage and PluginDbContext instances.
 */
using System;
using System.Linq;
using System.Net;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Xunit;

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// The plug-in started by the host stand-in, as the cashier drives it.
    /// </summary>
    public class HostTests
    {
        [Fact]
        public void Start_ChequeGetsItsQr_AndTheNextStartReportsAndSendsIt()
        {
            var cheque = Env.Cheque();
            var id = cheque.OrderId.ToString();
            using (var front = new Front())
            {
                // The receipt gets its QR as soon as the cheque prints; reporting and sending are
                // left to the next start below.
                var printed = front.Run("login cashier", "open", "cheque " + Env.Save(cheque));
                Assert.Contains("print: <qrcode>", printed);
            }

            // The background loop runs once at start: ZATCA, the e-invoice record, the QR and the status.
            using (new Front(reset: false))
            {
                // Env.Wait polls the check, and each server keys its entry by the order id as
                // text.
                Assert.True(Env.Wait(() => Env.Servers.ReportedInvoices.ContainsKey(id) && Env.Servers.Orders.ContainsKey(id) && Env.Servers.QrCodes.ContainsKey(id)));
                Assert.Equal("success", (string)Env.Servers.Orders[id]["status"]);
                var status = Env.Servers.TerminalStatuses[SettingsService.Current.TerminalId];
                Assert.Equal("success", (string)status["plugin_status"]);
                // The certificate's expiry, not its issue date, goes out.
                Assert.True((DateTime)status["fiscalization_token_expires"] > DateTime.Now);
                // An empty queue shows that this single start completed the cheque.
                Assert.Equal(0, new ZatcaStorage().CountNotFinishedOrders());
            }
        }

        [Fact]
        public void AddQrToReceipt_AddsTheStoredQr_ElseTheBackOfficeOne_UntilTheScreenChanges()
        {
            using (var front = new Front())
            {
                var cheque = Env.Cheque();
                front.Run("cheque " + Env.Save(cheque));
                var pastOrder = Env.Save(Env.PastOrder(cheque.OrderId));
                // Button 1 selects the past order, so the copy printed next carries the QR that
                // was stored for it at print time.
                Assert.Contains("<qrcode>" + new ZatcaStorage().GetQrCode(cheque.OrderId) + "</qrcode>", front.Run("button 1 " + pastOrder, "copy " + pastOrder));
                // Changing the screen drops that selection, so a copy printed afterwards has no
                // QR.
                Assert.DoesNotContain("<qrcode>", front.Run("screen Orders", "copy " + pastOrder));

                // An order unknown to the store has its QR posted to the back office first, with
                // the Terminal-Id header that its API requires.
                var remote = Guid.NewGuid();
                using (var client = new WebClient())
                {
                    client.Headers.Add("Terminal-Id", "test");
                    client.UploadString(SettingsService.Current.EInvoiceUrl + "/api/v1/qr_code", $"{{\"talrodex_order_id\":\"{remote}\",\"qr_code\":\"AQJRUg==\"}}");
                }
                var remoteOrder = Env.Save(Env.PastOrder(remote));
                // When the store has no QR for an order, the one held by the back office is
                // printed instead.
                Assert.Contains("<qrcode>AQJRUg==</qrcode>", front.Run("button 1 " + remoteOrder, "copy " + remoteOrder));

                var unknownOrder = Env.Save(Env.PastOrder(Guid.NewGuid()));
                var copy = front.Run("button 1 " + unknownOrder, "copy " + unknownOrder);
                // An order known to neither source gets the QRNotFound text and no QR.
                Assert.Contains(Language.QRNotFound, copy);
                Assert.DoesNotContain("<qrcode>", copy);
            }
        }

        [Fact]
        public void SendClosedOrder_IsForAdminsOnly_AndChecksTheOrderBeforeQueuingIt()
        {
            using (var front = new Front())
            {
                Assert.DoesNotContain(Language.SendOrderButtonCaption, front.Run("login cashier", "buttons"));
                // Only the admin login lists the send button, as button 2.
                Assert.Contains("2. " + Language.SendOrderButtonCaption, front.Run("login admin B_ADM", "buttons"));

                var order = Env.PastOrder(Guid.NewGuid());
                // Press rebuilds the past order with the same OrderId, applies one change and
                // presses button 2, so each check starts from an unchanged order.
                string Press(Action<Resto.Front.Api.Data.Orders.PastOrder> change)
                {
                    var copy = Env.PastOrder(order.OrderId);
                    change(copy);
                    return front.Run("button 2 " + Env.Save(copy));
                }

                // An order with a write-off reason is refused as not fiscal, and one whose items
                // all sum to zero is refused as empty.
                Assert.Contains(string.Format(Language.ResendOrderNotFiscal, order.Number), Press(o => o.WriteoffReason = "Staff meal"));
                Assert.Contains(string.Format(Language.ResendOrderEmpty, order.Number), Press(o => o.Items.ForEach(i => i.SumWithDiscounts = 0)));
                var store = new ZatcaStorage();
                // The 0.001 MB limit puts the store over its size limit; the expected message
                // comes from a DBSizeHandler measuring under the same settings.
                SettingsService.Current.MaxSizeInMB = 0.001;
                new DBSizeHandler(SettingsService.Current).CheckDBSizeState(out var size);
                Assert.Contains("error popup: " + string.Format(Language.DBSizeOverLimitMessage, size.SizeInMB.ToString("F1"), size.MaxSizeInMB.ToString("F1")), Press(o => { }));
                // The refused press stored nothing, so the size check runs before the order is
                // queued.
                Assert.Null(store.GetQrCode(order.OrderId));
                SettingsService.Current.MaxSizeInMB = 500;

                // With the limit back at 500 MB the order is queued with a QR, and a second press
                // finds it already processed.
                Assert.Contains(string.Format(Language.ResendOrderSuccess, order.Number), Press(o => { }));
                Assert.True(store.HasOrder(order.OrderId));
                Assert.NotNull(store.GetQrCode(order.OrderId));
                Assert.Contains(string.Format(Language.ResendOrderAlreadyProcessed, order.Number), Press(o => { }));
            }
        }

        [Fact]
        public void PluginsMenu_AttemptsTheQueueWindow_ResetRetriesStoppedOrders()
        {
            using (var front = new Front())
            {
                front.Run("cheque " + Env.Save(Env.Cheque()));
                var store = new ZatcaStorage();
                // Stopping retries hides the order from GetNotFinishedOrders without deleting it,
                // and menu 2 undoes that.
                store.MarkOrderStopRetry(store.GetNotFinishedOrders().Single());
                Assert.Empty(store.GetNotFinishedOrders());

                // Where WPF can't load, the host reports the queue window's failure.
                Assert.Contains("error: FileNotFoundException", front.Run("menu 1"));
                // The success text reports how many orders were put back, here the one stopped
                // above.
                Assert.Contains(string.Format(Language.ResetStopRetrySuccess, 1), front.Run("menu 2"));
                Assert.Single(store.GetNotFinishedOrders());
            }
        }

        [Fact]
        public void Start_DeletesCompletedSentOrdersAndOldSentQr_KeepsTheRest()
        {
            // Env.Reset clears earlier data, so the start below sees only the rows added here.
            Env.Reset();
            // The date lies one day beyond StoreRetentionDays; with 30 retention days, CreatedAt
            // would be 31 days back.
            var old = DateTime.Now.AddDays(-SettingsService.Current.StoreRetentionDays - 1);
            using (var db = new PluginDbContext())
            {
                for (var i = 0; i < 3; i++)
                    db.Orders.Add(new Order { OrderId = Guid.NewGuid(), CreatedAt = old, Completed = true });
                db.Orders.Add(new Order { OrderId = Guid.NewGuid(), CreatedAt = old });
                db.QRRecords.Add(new QRRecord { OrderId = Guid.NewGuid(), Content = "old sent", IsSent = true, CreatedAt = old });
                db.QRRecords.Add(new QRRecord { OrderId = Guid.NewGuid(), Content = "old unsent", CreatedAt = old });
                db.QRRecords.Add(new QRRecord { OrderId = Guid.NewGuid(), Content = "new sent", IsSent = true });
                db.SaveChanges();
            }

            // All three old completed orders share one CreatedAt, and exactly one of them is
            // expected to survive the start. Ordered by Id, the survivor comes before the
            // uncompleted order, which was added after all three.
            using (new Front(reset: false))
            using (var db = new PluginDbContext())
            {
                // The newest completed order stays: the next invoice's hash chain starts from it.
                Assert.Equal(new[] { true, false }, db.Orders.OrderBy(o => o.Id).Select(o => o.Completed).ToArray());
                // Only the old sent QR is removed: the unsent one stays despite its age, and the
                // ordinal sort lists "new sent" first.
                Assert.Equal(new[] { "new sent", "old unsent" }, db.QRRecords.Select(q => q.Content).OrderBy(c => c).ToArray());
            }
        }
    }
}
