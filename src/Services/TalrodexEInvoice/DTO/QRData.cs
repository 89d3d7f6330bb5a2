using Newtonsoft.Json;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO
{
    /// <summary>
    /// The order Guid is sent as a string under "talrodex_order_id".
    /// </summary>
    internal class QRData
    {
        [JsonProperty("talrodex_order_id")]
        public string TalrodexOrderId { get; set; }

        [JsonProperty("qr_code")]
        public string QrCode { get; set; }
    }
}
