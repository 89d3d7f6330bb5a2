// Stand-in for the host's plug-in SDK (Resto.Front.Api): closed (past) orders, payment types and products.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Orders
{
    public class PastOrder
    {
        public Guid OrderId { get; set; }
        public int Number { get; set; }
        public int TableNumber { get; set; }
        public DateTime OpenTime { get; set; }
        public DateTime CloseTime { get; set; }
        public DateTime CafeSessionOpenTime { get; set; }
        public bool Storned { get; set; }
        public bool Deleted { get; set; }
        /// <summary>Null or empty unless the order was written off.</summary>
        public string WriteoffReason { get; set; }
        public List<PastOrderItem> Items { get; set; }
        public List<PastOrderPayment> Payments { get; set; }
        public User Cashier { get; set; }
        public CashRegister CashRegister { get; set; }
    }

    public class PastOrderItem
    {
        public Guid Id { get; set; }
        public Product Product { get; set; }
        public decimal Price { get; set; }
        public decimal Amount { get; set; }
        /// <summary>VAT rate in percent, e.g. 15.</summary>
        public decimal VatRate { get; set; }
        public decimal SumWithoutDiscounts { get; set; }
        public decimal SumWithDiscounts { get; set; }
    }

    public class PastOrderPayment
    {
        public PaymentType PaymentType { get; set; }
        public decimal Sum { get; set; }
        public bool IsDonation { get; set; }
    }

    public class CashRegister
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public int Number { get; set; }
    }

    public class OrganizationDetailsInfo
    {
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card,
        Credit,
        Writeoff,
        External
    }

    public class PaymentType
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public PaymentTypeKind Kind { get; set; }
        public bool PrintCheque { get; set; }
    }
}

namespace Resto.Front.Api.Data.Common
{
    public class Product
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
    }

    public interface ITerminalsGroup
    {
        Guid Id { get; }
        string Name { get; }
    }
}
