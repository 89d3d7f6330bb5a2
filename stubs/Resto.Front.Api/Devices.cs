// Stand-in for the host's plug-in SDK (Resto.Front.Api): cash register tasks, results and the cheque task processor.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Device;
using Resto.Front.Api.Data.Device.Results;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.Data.Device
{
    public interface ICashRegisterInfo
    {
        Guid Id { get; }
        string Name { get; }
        int SessionNumber { get; }
    }

    public class CashRegisterChequeExtensions
    {
    }
}

namespace Resto.Front.Api.Data.Device.Results
{
    public class BeforeDoChequeActionResult
    {
        public List<Print.Document> BeforeCheque { get; set; }
        public List<Print.Document> AfterCheque { get; set; }
    }

    public class PostResult
    {
    }
}

namespace Resto.Front.Api.Data.Device.Tasks
{
    public class BillTask
    {
        public decimal ResultSum { get; set; }
    }

    public class ChequeTask : BillTask
    {
        public Guid OrderId { get; set; }
        public int OrderNumber { get; set; }
        public int TableNumber { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime OperationTime { get; set; }
        public bool IsRefund { get; set; }
        public bool IsCancellation { get; set; }
        public List<ChequeSale> Sales { get; set; } = new List<ChequeSale>();
        public List<ChequePayment> CashPayments { get; set; } = new List<ChequePayment>();
        public List<ChequePayment> CardPayments { get; set; } = new List<ChequePayment>();
        public decimal CashPayment { get; set; }
        public string CashierName { get; set; }
        public Guid? CashierId { get; set; }
        public string OfdEmail { get; set; }
    }

    public class ChequeSale
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public decimal? Price { get; set; }
        public decimal? Amount { get; set; }
        /// <summary>VAT rate in percent, e.g. 15.</summary>
        public decimal? Vat { get; set; }
        public decimal? Sum { get; set; }
        public decimal? DiscountSum { get; set; }
        public decimal? IncreaseSum { get; set; }
        public Guid? ProductId { get; set; }
        public string GuestName { get; set; }
    }

    public class ChequePayment
    {
        public string Name { get; set; }
        public decimal Sum { get; set; }
    }

    public class Ffd11CorrectionTask
    {
    }
}

namespace Resto.Front.Api.Devices
{
    /// <summary>Called by the host around every cash register operation. A DeviceException thrown
    /// from a Before method refuses the operation.</summary>
    public interface IChequeTaskProcessor
    {
        bool IsPrimary { get; }

        BeforeDoChequeActionResult BeforeDoChequeAction(ChequeTask chequeTask, ICashRegisterInfo device, CashRegisterChequeExtensions chequeExtensions, IViewManager viewManager);
        void AfterDoChequeAction(ChequeTask chequeTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager);

        BeforeDoChequeActionResult BeforeDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, ICashRegisterInfo device, IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IViewManager viewManager);
        void AfterDoFfd11CorrectionOnPaymentOrderAction(Ffd11CorrectionTask correctionTask, PostResult result, ICashRegisterInfo device, IOperationService operationService, IViewManager viewManager);

        void BeforeOpenSession(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterOpenSession(ICashRegisterInfo device, PostResult result, IViewManager viewManager);

        void BeforeXReport(ICashRegisterInfo device, IUser authUser, IViewManager viewManager);
        void AfterXReport(ICashRegisterInfo device, PostResult result, IViewManager viewManager);

        void BeforeZReport(ICashRegisterInfo device, decimal cashRest, IUser authUser, IViewManager viewManager);
        void AfterZReport(ICashRegisterInfo device, PostResult result, IUser authUser, IViewManager viewManager);

        void BeforePayIn(ICashRegisterInfo device, decimal sumToPayIn, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayIn(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);

        void BeforePayOut(ICashRegisterInfo device, decimal availableSum, ref decimal sumToPayOut, bool isCloseSession, IUser cashier, IViewManager viewManager);
        void AfterPayOut(ICashRegisterInfo device, decimal sum, PostResult result, IViewManager viewManager);
    }
}
