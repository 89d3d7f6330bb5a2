using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using ZatcaParser.Dtos;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.BackgroundSender
{
    /// <summary>
    /// What one sending attempt of an order reached; fields of stages not reached stay null.
    /// </summary>
    internal class SendAttempt
    {
        public bool IsSuccess { get; set; }
        public ZatcaInvoiceRequest Request { get; set; }
        public ZatcaInvoiceResponse Result { get; set; }
        public string FixedXml { get; set; }
        public DAL.Entities.Order UpdatedOrder { get; set; }
        public InvoiceData InvoiceData { get; set; }
        public string PreviousInvoiceHash { get; set; }
    }
}
