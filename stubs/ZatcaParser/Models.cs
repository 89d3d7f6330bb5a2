// Stand-in for the ZatcaParser library's settings and invoice line models.
using System.Collections.Generic;

namespace ZatcaParser
{
    /// <summary>
    /// Credentials of one EGS unit. ZatcaCsId and ZatcaProdId are base64 DER X.509 certificates,
    /// ZatcaPrivateKey is the base64 DER of the EC private key in SEC1 form (RFC 5915, what
    /// "openssl ecparam -genkey" writes; PKCS#8 is accepted too), ZatcaProdIdPwd is the secret
    /// that goes with the production certificate.
    /// </summary>
    public class ZatcaCertificates
    {
        public string ZatcaCsId { get; set; }
        public string ZatcaProdId { get; set; }
        public string ZatcaProdIdPwd { get; set; }
        public string ZatcaPrivateKey { get; set; }
    }

    /// <summary>Seller data printed on every invoice.</summary>
    public class ZatcaCommonConfig
    {
        public string SellerName { get; set; }
        public string VatNumber { get; set; }
        public string StreetName { get; set; }
        public string BuildingNumber { get; set; }
        public string CitySubdivisionName { get; set; }
        public string CityName { get; set; }
        public string PostalZone { get; set; }
        public string CountryCode { get; set; }
    }

    /// <summary>
    /// One invoice line. ResultSum is gross (VAT included) after line discounts, Price the gross unit
    /// price before them; the Netto and Net values are without VAT. TaxItemKey is the ZATCA tax
    /// category (S, Z, E, O).
    /// </summary>
    public class ZatcaInvoiceLine
    {
        public int Id { get; set; }
        public decimal Amount { get; set; }
        public decimal ResultSum { get; set; }
        public decimal NettoResultSum { get; set; }
        public decimal TaxResultSum { get; set; }
        public decimal TaxPercent { get; set; }
        public decimal Price { get; set; }
        public decimal NetPrice { get; set; }
        public decimal TaxPrice { get; set; }
        public decimal TaxItemTotalVat { get; set; }
        public string ProductName { get; set; }
        public string ProductNumber { get; set; }
        public string MeasuringName { get; set; }
        public string TaxItemKey { get; set; }
        public List<DiscountInvoiceLine> Discounts { get; set; } = new List<DiscountInvoiceLine>();
    }

    /// <summary>
    /// A discount on a line or on the document. A positive Sum is a discount (allowance), a
    /// negative Sum an increase (charge). Sum is gross, NettoSum without VAT.
    /// </summary>
    public class DiscountInvoiceLine
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
        public decimal NettoSum { get; set; }
        public decimal TaxPercent { get; set; }
    }

    public enum EnumCommand
    {
        Reporting
    }
}
