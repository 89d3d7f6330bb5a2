/*
 * Maps one closed-order item to a ChequeSale. Name, code and product id come from the item's
 * product. The gap between the undiscounted and discounted sums is split into a discount or an
 * increase.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.Data.Common;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory
{
    internal class ChequeSaleFactory : IChequeSaleFactory
    {
        public ChequeSale Create(PastOrderItem item)
        {
            PluginContext.Log.StartMethod("Create");
            // This only logs; a rate such as 0.15 is still passed on unchanged.
            if (item.VatRate > 0 && item.VatRate < 1)
                PluginContext.Log.DebugWarn($"VAT rate {item.VatRate} of item {item.Id} looks like a fraction, a percent is expected.");
            // A positive gap is a discount and a negative one a surcharge. For example, 100 before
            // and 90 after gives DiscountSum 10, while 100 and 110 gives IncreaseSum 10. Equal
            // sums leave both null.
            var discount = item.SumWithoutDiscounts - item.SumWithDiscounts;
            var properties = new JObject
            {
                { nameof(ChequeSale.Name), item.Product?.Name },
                { nameof(ChequeSale.Code), item.Product?.Number },
                { nameof(ChequeSale.Price), item.Price },
                { nameof(ChequeSale.Amount), item.Amount },
                { nameof(ChequeSale.Vat), item.VatRate },
                { nameof(ChequeSale.Sum), item.SumWithDiscounts },
                { nameof(ChequeSale.DiscountSum), discount > 0 ? discount : (decimal?)null },
                { nameof(ChequeSale.IncreaseSum), discount < 0 ? -discount : (decimal?)null }
            };

            if (item.Product != null)
                properties[nameof(ChequeSale.ProductId)] = item.Product.Id;

            var result = SdkDtoBuilder.Create<ChequeSale>(properties);
            PluginContext.Log.FinishMethod("Create");
            return result;
        }
    }
}
