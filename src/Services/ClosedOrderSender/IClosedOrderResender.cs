/*
 * Contract for resending one closed order, given the host's view manager.
 */
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender
{
    public interface IClosedOrderResender
    {
        void Resend(PastOrder pastOrder, IViewManager viewManager);
    }
}
