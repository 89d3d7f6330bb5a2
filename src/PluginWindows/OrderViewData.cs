/*
 * Holds one row of the queue window: when, which order, sale or refund, and its total.
 */
using System;

namespace Resto.Front.Api.ZatcaCashRegSA.PluginWindows
{
    public class OrderViewData
    {
        public DateTime DateTime { get; set; }
        public int OrderNumber { get; set; }
        public string OrderType { get; set; }
        public decimal ResultSum { get; set; }
    }
}
