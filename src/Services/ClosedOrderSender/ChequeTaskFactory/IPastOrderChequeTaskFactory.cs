/*
 * Contracts that rebuild a ChequeTask and its ShiftData from an order already closed in the host,
 * with separate factories for each sold item and each payment.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory
{
    public interface IPastOrderChequeTaskFactory
    {
        ChequeTask Create(PastOrder pastOrder);
        ShiftData CreateShiftData(PastOrder pastOrder);
    }

    public interface IChequeSaleFactory
    {
        ChequeSale Create(PastOrderItem item);
    }

    public interface IChequePaymentFactory
    {
        ChequePayment Create(PastOrderPayment payment);
    }
}
