// Stand-in for the ZatcaParser library's reporting request and response types.
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;

namespace ZatcaParser.Dtos
{
    /// <summary>
    /// Body of a ZATCA API call: {invoiceHash, uuid, invoice}. Command and Headers tell the
    /// uploader where and how to send it and are not serialized.
    /// </summary>
    public class ZatcaInvoiceRequest
    {
        public ZatcaInvoiceRequest(EnumCommand command, Dictionary<string, string> headers)
        {
            Command = command;
            Headers = headers ?? new Dictionary<string, string>();
        }

        [JsonIgnore]
        public EnumCommand Command { get; }

        [JsonIgnore]
        public Dictionary<string, string> Headers { get; }

        [JsonProperty("invoiceHash")]
        public string InvoiceHash { get; set; }

        [JsonProperty("uuid")]
        public string Uuid { get; set; }

        /// <summary>Base64 of the signed invoice XML text.</summary>
        [JsonProperty("invoice")]
        public string Invoice { get; set; }
    }

    public class ZatcaInvoiceResponse
    {
        [JsonProperty("reportingStatus")]
        public string ReportingStatus { get; set; }

        [JsonProperty("validationResults")]
        public ValidationResults ValidationResults { get; set; }
    }

    public class ValidationResults
    {
        [JsonProperty("status")]
        public string Status { get; set; }

        [JsonProperty("errorMessages")]
        public List<ValidationMessage> ErrorMessages { get; set; } = new List<ValidationMessage>();
    }

    public class ValidationMessage
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    /// <summary>
    /// A failed call. Errors is empty when the body was a readable response, and holds the body
    /// text or the exception message otherwise (StatusCode 0 when the server was not reached).
    /// </summary>
    public class ErrorResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
