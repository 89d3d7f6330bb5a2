using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.VatMapper
{
    public interface IVatMapper
    {
        decimal GetDefaultTax(decimal? vat);
        TaxItem GetDefaultTaxItem(decimal? vat);
    }

    /// <summary>
    /// ZATCA tax category of a line: Key is the category code, TotalVat its rate in percent.
    /// </summary>
    public class TaxItem
    {
        public string Key { get; set; }
        public decimal TotalVat { get; set; }
    }

    internal class VatMapper : IVatMapper
    {
        private readonly SettingsService _settingsService;

        public VatMapper(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// The sale's VAT percent, or the settings' default rate when the host gives none.
        /// </summary>
        public decimal GetDefaultTax(decimal? vat)
        {
            return vat ?? _settingsService.DefaultVatPercent;
        }

        /// <summary>
        /// Standard rated (S) above zero, zero rated (Z) otherwise.
        /// </summary>
        public TaxItem GetDefaultTaxItem(decimal? vat)
        {
            var percent = GetDefaultTax(vat);
            return new TaxItem { Key = percent > 0 ? "S" : "Z", TotalVat = percent };
        }
    }
}
