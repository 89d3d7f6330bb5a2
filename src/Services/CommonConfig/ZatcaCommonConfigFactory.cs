/*
 * Copies the seller's name, VAT number and address fields out of SettingsService into a
 * ZatcaCommonConfig for the invoice builders.
 */
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.CommonConfig
{
    public interface IZatcaCommonConfigFactory
    {
        ZatcaCommonConfig GetConfig();
    }

    /// <summary>
    /// The seller's part of every invoice, taken from settings on each call.
    /// </summary>
    internal class ZatcaCommonConfigFactory : IZatcaCommonConfigFactory
    {
        private readonly SettingsService _settingsService;

        public ZatcaCommonConfigFactory(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Returns a new object on each call, so a settings change shows up on the next call, and a
        /// caller that edits its copy affects no other caller. CountryCode is passed on as stored,
        /// with no default filled in.
        /// </summary>
        public ZatcaCommonConfig GetConfig()
        {
            return new ZatcaCommonConfig
            {
                SellerName = _settingsService.SellerName,
                VatNumber = _settingsService.VatNumber,
                StreetName = _settingsService.StreetName,
                BuildingNumber = _settingsService.BuildingNumber,
                CitySubdivisionName = _settingsService.CitySubdivisionName,
                CityName = _settingsService.CityName,
                PostalZone = _settingsService.PostalZone,
                CountryCode = _settingsService.CountryCode
            };
        }
    }
}
