/*
 * Each test builds its own services with Env.Services, adjusting settings through the configure
 * callback where needed, then drives ZatcaChequeTaskProcessor or the invoice factory directly and
 * checks what lands in IZatcaStorage, the saved XML and the cashier output. Print returns the
 * cheque's QR text, and Env.Tlv decodes it to the tag values in tag order, so index 0 is tag 1 and
 * index 5 is tag 6, the invoice hash.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Processors;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using FrontHost;
using Xunit;
using ZatcaParser;

namespace ZatcaCashRegSA.Tests
{
    /// <summary>
    /// What the cheque task processor does before each cheque and session.
    /// </summary>
    public class ChequeTests
    {
        [Fact]
        public void Phase1Qr_CarriesSellerVatNumberTimeTotalAndVat_AndIsStored()
        {
            // With phase 2 off, the QR carries only the five document fields: seller, VAT number,
            // time, total with VAT and VAT total.
            var services = Env.Services(configure: s => s.EnablePhase2 = false);
            var cheque = Env.Cheque();

            var qr = services.Hosted<ZatcaChequeTaskProcessor>().Print(cheque);

            Assert.Equal(new[] { "Demo Restaurant LLC", "399999999900003", "2025-01-15T12:40:00", "56.00", "7.30" }, Env.Tlv(qr));
            var store = services.Get<IZatcaStorage>();
            Assert.Equal(qr, store.GetQrCode(cheque.OrderId));
            // A phase 1 cheque leaves nothing waiting to be reported.
            Assert.Equal(0, store.CountNotFinishedOrders());
        }

        [Fact]
        public void Phase2Cheque_IsQueuedChainedToTheLastHash_AndItsXmlSaved()
        {
            // SaveXml makes the processor write each signed invoice to the file named by
            // QRFileName, which is read back below.
            var services = Env.Services(configure: s => s.SaveXml = true);
            var processor = services.Hosted<ZatcaChequeTaskProcessor>();
            var store = services.Get<IZatcaStorage>();
            var first = Env.Cheque();
            var second = Env.Cheque();

            processor.Print(first);
            var qr = processor.Print(second);

            // Sorting by Id puts the orders in print order, which the chain checks depend on; on a
            // fresh store the first order starts from NullPIH.
            var orders = store.GetNotFinishedOrders().OrderBy(o => o.Id).ToList();
            Assert.Equal(ZatcaSignClass.NullPIH, orders[0].PreviousInvoiceHash);
            // An order's PIH holds its own invoice hash and becomes the next order's
            // PreviousInvoiceHash; the same value is tag 6 of its QR and the hash of its saved
            // XML.
            Assert.Equal(orders[0].PIH, orders[1].PreviousInvoiceHash);
            Assert.Equal(orders[1].PIH, Env.Tlv(qr)[5]);
            var saved = new XmlDocument();
            saved.Load(store.QRFileName(second));
            // ValidateHash drops the signature parts and whitespace-only text, so the file re-read
            // from disk hashes to the value stored at signing.
            Assert.Equal(orders[1].PIH, ZatcaSignClass.ValidateHash(saved));
            Assert.Equal(new[] { "Chicken shawarma 2 20.00", "Orange juice 1 10.00" }, saved.GetElementsByTagName("cac:InvoiceLine").Cast<XmlElement>()
                .Select(l => $"{l["cac:Item"]["cbc:Name"].InnerText} {l["cbc:InvoicedQuantity"].InnerText} {l["cac:Price"]["cbc:PriceAmount"].InnerText}"));
            // In the UN/ECE 4461 code list, 10 is cash and 48 is a bank card.
            Assert.Equal(new[] { "10", "48" }, saved.GetElementsByTagName("cbc:PaymentMeansCode").Cast<XmlNode>().Select(n => n.InnerText));
        }

        [Fact]
        public void UnmappedPaymentType_StopsTheInvoice()
        {
            var cheque = Env.Cheque();
            // Only the factory is called, so the refusal comes from building the invoice data, and
            // the localized message names the unmapped payment.
            cheque.CardPayments[0].Name = "Voucher";

            var error = Assert.Throws<PaymentActionFailedException>(() => Env.Services().Get<IZatcaInvoiceFactory>().GenerateInvoiceData(cheque));

            Assert.Equal(string.Format(Language.PaymentTypeCodeNotFound, "Voucher"), error.Message);
        }

        [Fact]
        public void StoreSize_WarnsOverTheWarningPercent_RefusesChequesAndSessionsOverTheLimit()
        {
            var output = new StringWriter();
            var services = Env.Services();
            var processor = services.Hosted<ZatcaChequeTaskProcessor>();
            var viewManager = new ViewManager(output);
            var settings = services.Get<SettingsService>();
            // The size is measured once, and both limits are derived from it so the ratios are
            // exact: with 4.5 MB stored, a limit of 5.0 MB puts use at 90.0 percent, and a limit
            // of 2.25 MB puts it over.
            services.Get<IDBSizeHandler>().CheckDBSizeState(out var size);

            settings.MaxSizeInMB = size.SizeInMB / 0.9;
            processor.BeforeOpenSession(Env.Register, null, viewManager);
            Assert.Contains(string.Format(Language.DBSizeWarningMessage, "90.0"), output.ToString());

            settings.MaxSizeInMB = size.SizeInMB / 2;
            // Over the limit, both a cheque and a new session are refused with DeviceException;
            // the message shows the size and the limit to one decimal.
            var refused = Assert.Throws<DeviceException>(() => processor.BeforeDoChequeAction(Env.Cheque(), Env.Register, null, viewManager));
            Assert.Equal(string.Format(Language.DBSizeOverLimitMessage, size.SizeInMB.ToString("F1"), settings.MaxSizeInMB.ToString("F1")), refused.Message);
            Assert.Throws<DeviceException>(() => processor.BeforeOpenSession(Env.Register, null, viewManager));
        }

        [Fact]
        public void ShiftData_IsSavedAtSessionOpen_ReadByCheques_DeletedByZReport()
        {
            var services = Env.Services();
            var processor = services.Hosted<ZatcaChequeTaskProcessor>();
            // Shift data is kept in the host's custom data under one key per cash register.
            var key = "shiftData_" + Env.Register.Id;

            processor.AfterOpenSession(Env.Register, null, null);
            Assert.Contains("\"ShiftNumber\":7", Resto.Front.Api.PluginContext.Operations.TryGetCustomData(key));
            processor.Print(Env.Cheque());
            // The queued order's Data is UTF-8 JSON carrying the shift number that was saved when
            // the session opened.
            Assert.Contains("\"ShiftNumber\":7", System.Text.Encoding.UTF8.GetString(services.Get<IZatcaStorage>().GetNotFinishedOrders().Single().Data));

            // After the Z report, TryGetCustomData finds nothing under the key.
            processor.AfterZReport(Env.Register, null, null, null);
            Assert.Null(Resto.Front.Api.PluginContext.Operations.TryGetCustomData(key));
        }
    }
}
