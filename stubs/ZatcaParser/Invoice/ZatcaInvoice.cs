// Stand-in for the ZatcaParser library's invoice builder (phase 1 QR and UBL 2.1 invoice XML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using static ZatcaParser.Ubl;

namespace ZatcaParser.Invoice
{
    public enum EnumNoteType
    {
        Invoice,
        CreditNote,
        DebitNote
    }

    /// <summary>UN/ECE 4461 payment means code (10 cash, 48 card, ...) and instruction note.</summary>
    public class ZatcaPaymentMean
    {
        public int CodeType { get; set; }
        public string NotePayment { get; set; }
    }

    public class ZatcaInvoice
    {
        private readonly EnumNoteType _noteType;
        private readonly ZatcaCommonConfig _config;

        public ZatcaInvoice(EnumNoteType noteType, ZatcaCommonConfig config)
        {
            _noteType = noteType;
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>Base64 TLV of seller, VAT number, time, sum of ResultSum and sum of TaxResultSum.</summary>
        public string GenerateQrCodePhase1(List<ZatcaInvoiceLine> lines, DateTime time)
        {
            lines = lines ?? new List<ZatcaInvoiceLine>();
            return Tlv.Encode(new[]
            {
                _config.SellerName,
                _config.VatNumber,
                time.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
                Money(lines.Sum(l => l.ResultSum)),
                Money(lines.Sum(l => l.TaxResultSum)),
            }.Select(Tlv.Utf8));
        }

        /// <summary>
        /// The unsigned UBL 2.1 simplified invoice (388), credit note (381) or debit note (383).
        /// Totals are summed from the rounded line amounts; PayableAmount is the given total.
        /// Document discounts are not written: the plug-in passes none.
        /// </summary>
        public XmlDocument GenerateInvoice(string uuid, string buyerName, string invoiceNumber, List<ZatcaInvoiceLine> lines,
            List<ZatcaPaymentMean> payments, bool isReturn, DateTime issueTime, List<DiscountInvoiceLine> documentDiscounts,
            decimal total, string previousInvoiceHash)
        {
            lines = lines ?? new List<ZatcaInvoiceLine>();
            var doc = new XmlDocument();
            var root = (XmlElement)doc.AppendChild(doc.CreateElement("Invoice", InvoiceNs));
            foreach (var prefix in new[] { "cac", "cbc", "ext" })
                root.SetAttribute("xmlns:" + prefix, Namespaces[prefix]);

            Add(root, "cbc:ProfileID", "reporting:1.0");
            Add(root, "cbc:ID", invoiceNumber);
            Add(root, "cbc:UUID", uuid);
            Add(root, "cbc:IssueDate", issueTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            Add(root, "cbc:IssueTime", issueTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            var typeCode = _noteType == EnumNoteType.CreditNote ? "381" : _noteType == EnumNoteType.DebitNote ? "383" : "388";
            Add(root, "cbc:InvoiceTypeCode", typeCode, "name", "0200000");
            Add(root, "cbc:DocumentCurrencyCode", "SAR");
            Add(root, "cbc:TaxCurrencyCode", "SAR");
            if (_noteType != EnumNoteType.Invoice || isReturn)
                Add(Add(Add(root, "cac:BillingReference"), "cac:InvoiceDocumentReference"), "cbc:ID", "Invoice Number: " + invoiceNumber);

            var icv = Add(root, "cac:AdditionalDocumentReference");
            Add(icv, "cbc:ID", "ICV");
            Add(icv, "cbc:UUID", new string((invoiceNumber ?? "").Where(char.IsDigit).ToArray()).TrimStart('0').PadLeft(1, '0'));
            var pih = Add(root, "cac:AdditionalDocumentReference");
            Add(pih, "cbc:ID", "PIH");
            Add(Add(pih, "cac:Attachment"), "cbc:EmbeddedDocumentBinaryObject", previousInvoiceHash, "mimeCode", "text/plain");

            var seller = Add(Add(root, "cac:AccountingSupplierParty"), "cac:Party");
            var address = Add(seller, "cac:PostalAddress");
            Add(address, "cbc:StreetName", _config.StreetName);
            Add(address, "cbc:BuildingNumber", _config.BuildingNumber);
            Add(address, "cbc:CitySubdivisionName", _config.CitySubdivisionName);
            Add(address, "cbc:CityName", _config.CityName);
            Add(address, "cbc:PostalZone", _config.PostalZone);
            Add(Add(address, "cac:Country"), "cbc:IdentificationCode", _config.CountryCode);
            var taxScheme = Add(seller, "cac:PartyTaxScheme");
            Add(taxScheme, "cbc:CompanyID", _config.VatNumber);
            Add(Add(taxScheme, "cac:TaxScheme"), "cbc:ID", "VAT");
            Add(Add(seller, "cac:PartyLegalEntity"), "cbc:RegistrationName", _config.SellerName);
            var buyer = Add(Add(root, "cac:AccountingCustomerParty"), "cac:Party");
            Add(Add(buyer, "cac:PartyLegalEntity"), "cbc:RegistrationName", buyerName);

            foreach (var payment in payments ?? new List<ZatcaPaymentMean>())
            {
                var means = Add(root, "cac:PaymentMeans");
                Add(means, "cbc:PaymentMeansCode", payment.CodeType);
                Add(means, "cbc:InstructionNote", payment.NotePayment);
            }

            // One subtotal per category and rate.
            var subtotals = lines.GroupBy(l => new { Key = KeyOf(l.TaxItemKey), l.TaxPercent }).Select(g => new
            {
                g.Key.Key,
                g.Key.TaxPercent,
                Taxable = g.Sum(l => Round(l.NettoResultSum)),
                Tax = g.Sum(l => Round(l.TaxResultSum)),
            }).ToList();
            var taxAmount = subtotals.Sum(s => s.Tax);
            Amount(Add(root, "cac:TaxTotal"), "cbc:TaxAmount", taxAmount);
            var taxTotal = Add(root, "cac:TaxTotal");
            Amount(taxTotal, "cbc:TaxAmount", taxAmount);
            foreach (var subtotal in subtotals)
            {
                var element = Add(taxTotal, "cac:TaxSubtotal");
                Amount(element, "cbc:TaxableAmount", subtotal.Taxable);
                Amount(element, "cbc:TaxAmount", subtotal.Tax);
                AddTaxCategory(element, "cac:TaxCategory", subtotal.Key, subtotal.TaxPercent, true);
            }

            var lineExtension = lines.Sum(l => Round(l.NettoResultSum));
            var monetary = Add(root, "cac:LegalMonetaryTotal");
            Amount(monetary, "cbc:LineExtensionAmount", lineExtension);
            Amount(monetary, "cbc:TaxExclusiveAmount", lineExtension);
            Amount(monetary, "cbc:TaxInclusiveAmount", lineExtension + taxAmount);
            Amount(monetary, "cbc:AllowanceTotalAmount", 0m);
            Amount(monetary, "cbc:PayableAmount", total);

            foreach (var line in lines)
                AddLine(root, line);
            return doc;
        }

        private static void AddLine(XmlElement root, ZatcaInvoiceLine line)
        {
            var discounts = line.Discounts ?? new List<DiscountInvoiceLine>();
            var element = Add(root, "cac:InvoiceLine");
            Add(element, "cbc:ID", line.Id);
            Add(element, "cbc:InvoicedQuantity", line.Amount.ToString("0.###", CultureInfo.InvariantCulture),
                "unitCode", string.IsNullOrEmpty(line.MeasuringName) ? "PCE" : line.MeasuringName);
            Amount(element, "cbc:LineExtensionAmount", line.NettoResultSum);
            foreach (var discount in discounts)
                AddAllowance(element, discount);

            var tax = Add(element, "cac:TaxTotal");
            Amount(tax, "cbc:TaxAmount", line.TaxResultSum);
            Amount(tax, "cbc:RoundingAmount", line.ResultSum);
            var item = Add(element, "cac:Item");
            Add(item, "cbc:Name", line.ProductName);
            if (!string.IsNullOrEmpty(line.ProductNumber))
                Add(Add(item, "cac:SellersItemIdentification"), "cbc:ID", line.ProductNumber);
            AddTaxCategory(item, "cac:ClassifiedTaxCategory", line.TaxItemKey, line.TaxPercent, false);

            // Unit price without VAT before line discounts: quantity x price - allowances + charges = line net.
            Amount(Add(element, "cac:Price"), "cbc:PriceAmount", line.NetPrice);
        }

        /// <summary>A positive Sum is an allowance (discount), a negative one a charge (increase).</summary>
        private static void AddAllowance(XmlElement parent, DiscountInvoiceLine discount)
        {
            var allowance = Add(parent, "cac:AllowanceCharge");
            Add(allowance, "cbc:ChargeIndicator", discount.Sum < 0 ? "true" : "false");
            Add(allowance, "cbc:AllowanceChargeReason", discount.Name);
            Amount(allowance, "cbc:Amount", Math.Abs(discount.NettoSum));
        }

        private static void AddTaxCategory(XmlElement parent, string name, string key, decimal percent, bool withReason)
        {
            var category = Add(parent, name);
            Add(category, "cbc:ID", KeyOf(key));
            Add(category, "cbc:Percent", Money(percent));
            if (withReason && KeyOf(key) != "S")
                Add(category, "cbc:TaxExemptionReason", key == "O" ? "Not subject to VAT" : key == "Z" ? "Zero rated" : "Exempt");
            Add(Add(category, "cac:TaxScheme"), "cbc:ID", "VAT");
        }

        private static string KeyOf(string taxItemKey)
        {
            return string.IsNullOrEmpty(taxItemKey) ? "S" : taxItemKey;
        }
    }
}
