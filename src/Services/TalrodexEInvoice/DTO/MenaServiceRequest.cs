/*
 * JSON body of the bulk orders request: a list of orders, each carrying sales totals, ZATCA result
 * data and identifiers, as filled in by GenerateRequest in the client.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO
{
    public class MenaServiceRequest
    {
        /// <summary>
        /// AddOrUpdateInvoice builds this with exactly one order.
        /// </summary>
        [JsonProperty("orders")]
        public List<MenaServiceRequestOrder> Orders { get; set; }
    }

    /// <summary>
    /// GenerateRequest puts one of these strings in Status, depending on whether the ZATCA
    /// submission succeeded.
    /// </summary>
    public class MenaServiceRequestOrderStatus
    {
        public const string Success = "success";
        public const string Failed = "failed";
    }

    public class MenaServiceRequestOrder
    {
        [JsonProperty("external_id")]
        public string ExternalId { get; set; }

        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("net_sales")]
        public decimal NetSales { get; set; }

        [JsonProperty("gross_sales")]
        public decimal GrossSales { get;  set; }

        [JsonProperty("vat_amount")]
        public decimal VatAmount { get; set; }

        [JsonProperty("zatca_response")]
        public string ZatcaResponse { get; set; }

        [JsonProperty("invoice_hash")]
        public string InvoiceHash { get; set; }

        [JsonProperty("pih")]
        public string Pih { get; set; }

        [JsonProperty("egs_serial_number")]
        public string EgsSerialNumber { get; set; }

        [JsonProperty("csid_id")]
        public string CsidId { get; set; }

        /// <summary>
        /// Sent as a string; null when no shift data was given.
        /// </summary>
        [JsonProperty("shift_number")]
        public string ShiftNumber { get; set; }

        [JsonProperty("zatca_uuid")]
        public string ZatcaUuid { get; set; }

        /// <summary>
        /// Taken from the shift date; null when there is no shift data.
        /// </summary>
        [JsonProperty("accounting_day")]
        public DateTime? AccountingDay { get; set; }

        [JsonProperty("number")]
        public int Number { get; set; }

        /// <summary>
        /// Set from the cheque open time, converted to UTC.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("zatca_time")]
        public DateTime? ZatcaTime { get; set; }

        /// <summary>
        /// Either "refund" (for refunds and cancellations) or "sale".
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// Holds the fixed XML only for successful submissions and is null otherwise.
        /// </summary>
        [JsonProperty("fiscal_data")]
        public string FiscalData { get; set; }

        [JsonProperty("rendered_receipt")]
        public string RenderedReceipt { get; set; }

        [JsonProperty("email")]
        public string Email { get; set; }
    }
}
