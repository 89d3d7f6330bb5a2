/*
 * Contract for building InvoiceData from one cheque task.
 */
using Resto.Front.Api.Data.Device.Tasks;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory
{
    public interface IZatcaInvoiceFactory
    {
        InvoiceData GenerateInvoiceData(ChequeTask chequeTask);
    }
}
