/*
 * Picks the QR generator on each call from the EnablePhase2 setting, so a changed setting applies
 * to the next call.
 */
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory.QrGenerators;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory
{
    internal class ZatcaQrGeneratorFactory : IZatcaQrGeneratorFactory
    {
        private readonly SettingsService _settingsService;
        private readonly IZatcaStorage _zatcaStorage;
        private readonly IXmlDataGenerator _xmlDataGenerator;

        public ZatcaQrGeneratorFactory(
            SettingsService settingsService,
            IZatcaStorage zatcaStorage,
            IXmlDataGenerator xmlDataGenerator
            )
        {
            _settingsService = settingsService;
            _zatcaStorage = zatcaStorage;
            _xmlDataGenerator = xmlDataGenerator;
        }

        public IQrGenerator GetQrGenerator()
        {
            // With phase 2 disabled, the simple phase 1 generator is returned; otherwise a new
            // phase 2 generator shares this factory's storage, XML generator and settings.
            if (!_settingsService.EnablePhase2)
                return new SimpleGenerator();
            else
                return new Phase2Generator(_zatcaStorage, _xmlDataGenerator, _settingsService);
        }
    }
}
