/*
 * JSON error list from the e-invoice service; ShowErrorMessage in the client joins each
 * Description into the cashier's error message.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO
{
    internal class EInvoiceErrors
    {
        [JsonProperty("errors")]
        public List<EInvoiceError> Errors { get; set; }
    }

    internal class EInvoiceError
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
