/*
 * Holds what ZatcaInvoiceFactory prepares for one cheque: the invoice object, lines, note type,
 * payment means and guest name.
 */
using System.Collections.Generic;
using ZatcaParser;
using ZatcaParser.Invoice;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory
{
    public class InvoiceData
    {
        public ZatcaInvoice Invoice { get; set; }
        public IEnumerable<ZatcaInvoiceLine> InvoiceLine { get; set; }
        public EnumNoteType NoteType { get; set; }
        public List<ZatcaPaymentMean> Payments { get; set; }
        public string GuestName { get; set; }
    }
}
