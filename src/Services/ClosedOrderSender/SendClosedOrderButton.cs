/*
 * Keeps a resend button on the past order screen for whichever user is current. On start it
 * subscribes to user changes. Each change removes the previous button and adds a new one only for
 * a user with the required right. A click hands the selected order and the view manager to the
 * resender, and stopping disposes the subscription and the button.
 */
using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using IDisposable = System.IDisposable;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender
{
    /// <summary>
    /// Adds a button to the past order screen that rebuilds the fiscal data of the selected order.
    /// </summary>
    internal class SendClosedOrderButton : IHostedService
    {
        private const string RequiredRights = "B_ADM";

        private const string ButtonGeometry = "M0,0 H25 V25 H0 Z";

        private readonly IClosedOrderResender _resender;

        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();

        private IDisposable _button;

        public SendClosedOrderButton(IClosedOrderResender resender)
        {
            _resender = resender;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            _subscriptions.Add(PluginContext.Notifications.CurrentUserChanged.Subscribe(OnUserChanged));
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            // The subscription is disposed first, so no user change can add a button after the
            // current one is removed.
            _subscriptions.Dispose();
            _button?.Dispose();
            return Task.CompletedTask;
        }

        /// <summary>
        /// The third tuple element is not used.
        /// </summary>
        private void OnClick((IViewManager viewManager, PastOrder pastOrder, OrganizationDetailsInfo) callbackParams)
        {
            _resender.Resend(callbackParams.pastOrder, callbackParams.viewManager);
        }

        private bool IsAccessAllowed(IUser user)
        {
            var userRole = PluginContext.Operations.GetStrictAccordanceToScheduleUserRole(user);
            return PluginContext.Operations.CheckPermission(user, RequiredRights, userRole);
        }

        private void OnUserChanged(IUser user)
        {
            // Removing the old button first means a logout, or a user without the right, leaves no
            // button behind.
            _button?.Dispose();
            _button = null;

            if (user == null || !IsAccessAllowed(user))
                return;

            _button = PluginContext.Operations.AddButtonToPastOrderScreen(
                Language.SendOrderButtonCaption,
                OnClick,
                ButtonGeometry
            );
        }
    }
}
