/*
 * Contract for building the ZATCA invoice lines of one cheque task.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Device.Tasks;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory
{
    public interface IInvoiceLineFactory
    {
        IEnumerable<ZatcaInvoiceLine> GenerateInvoiceLines(ChequeTask chequeTask);
    }
}
