/*
 * JSON body of the terminal status PUT that StateInfoReporter builds. Both status fields hold
 * "success" or "failed", and error_reason holds the non-empty reasons joined with "; ".
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO
{
    public class PluginStatusData
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("braratro_front_version")]
        public string FrontVersion { get; set; }

        [JsonProperty("braratro_plugin_version")]
        public string PluginVersion { get; set; }

        /// <summary>
        /// Null when the certificate is missing or unreadable.
        /// </summary>
        [JsonProperty("fiscalization_token_expires")]
        public string FiscalizationTokenExpires { get; set; }

        [JsonProperty("zatca_status")]
        public string ZatcaStatus { get; set; }

        [JsonProperty("plugin_status")]
        public string PluginStatus { get; set; }

        [JsonProperty("error_reason")]
        public string ErrorReason { get; set; }
    }
}
