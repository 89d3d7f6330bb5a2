/*
 * Builds a sale ChequeTask from a closed order. Each item becomes a sale through the sale factory,
 * and each non-donation payment becomes a cash or card payment through the payment factory. Order
 * data, totals and the cashier are then added, and the whole set of properties is turned into the
 * task. CreateShiftData separately derives the shift number and date that go with the task when
 * the QR code is made.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory
{
    internal class PastOrderChequeTaskFactory : IPastOrderChequeTaskFactory
    {
        private readonly IChequeSaleFactory _chequeSaleFactory;

        private readonly IChequePaymentFactory _chequePaymentFactory;

        public PastOrderChequeTaskFactory(IChequeSaleFactory chequeSaleFactory, IChequePaymentFactory chequePaymentFactory)
        {
            _chequeSaleFactory = chequeSaleFactory;
            _chequePaymentFactory = chequePaymentFactory;
        }

        public ChequeTask Create(PastOrder pastOrder)
        {
            PluginContext.Log.StartMethod("Create");
            PluginContext.Log.DebugInfo($"Order {pastOrder.Number} ({pastOrder.OrderId}).");

            // Null item or payment collections are treated as empty, so an order with neither
            // yields a task with empty lists and zero sums.
            var items = pastOrder.Items ?? Enumerable.Empty<PastOrderItem>();
            var pastPayments = pastOrder.Payments ?? Enumerable.Empty<PastOrderPayment>();

            var sales = new List<ChequeSale>();
            foreach (var item in items)
            {
                sales.Add(_chequeSaleFactory.Create(item));
            }

            var cashPayments = new List<ChequePayment>();
            var cardPayments = new List<ChequePayment>();
            foreach (var payment in pastPayments)
            {
                if (payment.IsDonation)
                    continue;

                // Only the Cash kind goes to the cash list; every other kind, and a payment with
                // no type, goes to the card list.
                if (payment.PaymentType?.Kind == PaymentTypeKind.Cash)
                    cashPayments.Add(_chequePaymentFactory.Create(payment));
                else
                    cardPayments.Add(_chequePaymentFactory.Create(payment));
            }

            // CashPayment is the total of the cash list, while ResultSum comes from the items'
            // discounted sums, not from the payments. The task is always a sale, never a refund or
            // a cancellation.
            var properties = new JObject
            {
                { nameof(ChequeTask.OrderId), pastOrder.OrderId },
                { nameof(ChequeTask.OrderNumber), pastOrder.Number },
                { nameof(ChequeTask.TableNumber), pastOrder.TableNumber },
                { nameof(ChequeTask.OpenTime), pastOrder.OpenTime },
                { nameof(ChequeTask.OperationTime), pastOrder.CloseTime },
                { nameof(ChequeTask.IsRefund), false },
                { nameof(ChequeTask.IsCancellation), false },
                { nameof(ChequeTask.Sales), SdkDtoBuilder.ToJArray(sales) },
                { nameof(ChequeTask.CashPayments), SdkDtoBuilder.ToJArray(cashPayments) },
                { nameof(ChequeTask.CardPayments), SdkDtoBuilder.ToJArray(cardPayments) },
                { nameof(ChequeTask.CashPayment), cashPayments.Sum(p => p.Sum) },
                { nameof(ChequeTask.ResultSum), items.Sum(i => i.SumWithDiscounts) }
            };

            // Without a cashier, both cashier properties are left out of the JObject and are not
            // set on the task.
            if (pastOrder.Cashier != null)
            {
                properties[nameof(ChequeTask.CashierName)] = pastOrder.Cashier.Name;
                properties[nameof(ChequeTask.CashierId)] = pastOrder.Cashier.Id;
            }

            var chequeTask = SdkDtoBuilder.Create<ChequeTask>(properties);
            PluginContext.Log.FinishMethod("Create");
            return chequeTask;
        }

        public ShiftData CreateShiftData(PastOrder pastOrder)
        {
            // Falls back to shift number 0 when the order has no cash register; the date is the
            // session open time converted to UTC.
            return new ShiftData
            {
                ShiftNumber = pastOrder.CashRegister?.Number ?? 0,
                Date = pastOrder.CafeSessionOpenTime.ToUniversalTime()
            };
        }
    }
}
