/*
 * Turns one payment of a closed order into a ChequePayment with the payment type's name and the
 * paid sum. The name is null when the payment has no type.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory
{
    internal class ChequePaymentFactory : IChequePaymentFactory
    {
        public ChequePayment Create(PastOrderPayment payment)
        {
            var properties = new JObject
            {
                { nameof(ChequePayment.Name), payment.PaymentType?.Name },
                { nameof(ChequePayment.Sum), payment.Sum }
            };

            return SdkDtoBuilder.Create<ChequePayment>(properties);
        }
    }
}
