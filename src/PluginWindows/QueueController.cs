/*
 * View model for a window that lists the orders the storage reports as not finished. The
 * constructor wraps the header in single quotes, keeps the properties, loads the list once and
 * enables the send button. The Refresh command reloads the list the same way. Exit cancels the
 * token source and raises CloseRequest, which the owning view turns into closing the window.
 * RefreshDb reads _props.Context, so it needs an instance built through the constructor that takes
 * properties.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public partial class QueueController : ObservableObject, IDisposable, ICloseable
    {
        #region Public events

        /// <summary>
        /// The toolkit generates a HeaderText property that notifies the view on change.
        /// </summary>
        [ObservableProperty]
        private string _headerText;

        [ObservableProperty]
        private bool _btnSendIsEnabled;

        private readonly QueueMvcProperties _props;

        public event EventHandler CloseRequest;

        protected void RaiseCloseRequest()
        {
            CloseRequest?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The generated Orders property is replaced on every refresh rather than edited in place.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<OrderViewData> _orders = new ObservableCollection<OrderViewData>();

        private readonly CancellationTokenSource _cts = new CancellationTokenSource();

        public QueueController()
        {

        }

        public QueueController(QueueMvcProperties args) : this()
        {

            // For example, a header of Queue is shown as 'Queue'.
            HeaderText = "'" + args.HeaderText + "'";
            _props = args;

            RefreshDb();
            BtnSendIsEnabled = true;
        }

        #endregion
        public void Dispose()
        {

        }

        private void RefreshDb()
        {
            // Each stored ChequeTask is deserialized. One that can't be read throws, and the whole
            // refresh fails. A cancellation or refund is shown as REFUND, and rows are sorted by
            // order number.
            var orders = _props.Context.GetNotFinishedOrders()
                        .ToList()
                        .Select(order =>
                        {
                            var chequeTask = order.ChequeTask.FromJsonBinary<Resto.Front.Api.Data.Device.Tasks.ChequeTask>();
                            return new OrderViewData
                            {
                                DateTime = chequeTask.OperationTime,
                                OrderNumber = chequeTask.OrderNumber,
                                OrderType = (chequeTask.IsCancellation || chequeTask.IsRefund) ? "REFUND" : "SALE",
                                ResultSum = chequeTask.ResultSum
                            };
                        })
                        .OrderBy(s => s.OrderNumber)
                        .ToList();

            // Assigning a whole new collection gives one change notification for the whole list,
            // not one per added row.
            Orders = new ObservableCollection<OrderViewData>(orders);
        }

        /// <summary>
        /// The toolkit generates an ExitCommand for the view to bind to.
        /// </summary>
        [RelayCommand]
        private void Exit()
        {
            _cts.Cancel();
            RaiseCloseRequest();

        }

        /// <summary>
        /// Exposed as RefreshCommand, which reruns the same query and replaces the list.
        /// </summary>
        [RelayCommand]
        private void Refresh()
        {
            RefreshDb();
        }
    }
}
