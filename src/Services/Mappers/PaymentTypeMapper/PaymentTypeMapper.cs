using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.Mappers.PaymentTypeMapper
{
    public interface IPaymentTypeMapper
    {
        bool TryGetPaymentCode(ChequePayment payment, out int paymentCode);
    }

    internal class PaymentTypeMapper : IPaymentTypeMapper
    {
        private readonly SettingsService _settingsService;

        public PaymentTypeMapper(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// The ZATCA payment means code mapped in settings by the payment's name; false when the
        /// payment has no name or its name is not mapped.
        /// </summary>
        public bool TryGetPaymentCode(ChequePayment payment, out int paymentCode)
        {
            paymentCode = 0;
            return payment.Name != null && _settingsService.PaymentTypeCodes.TryGetValue(payment.Name, out paymentCode);
        }
    }
}
