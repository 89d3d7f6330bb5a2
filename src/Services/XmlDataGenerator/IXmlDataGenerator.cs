/*
 * Contract for turning invoice data and its cheque into XmlData, given the issue time and the
 * previous invoice's hash.
 */
using System;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator
{
    internal interface IXmlDataGenerator
    {
        XmlData GenerateXmlData(InvoiceData invoiceData, ChequeTask chequeTask, DateTime issuedDateTime, string previousInvoiceHash);
    }
}
