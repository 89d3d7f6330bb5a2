/*
 * JSON shape of an authorization reply from the e-invoice service: an API key, its expiry, and the
 * profile of the account it belongs to, mapped through Newtonsoft property names.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO
{
    internal class AuthorizeResponse
    {
        [JsonProperty("apiKey")]
        public string ApiKey { get; set; }

        /// <summary>
        /// The expiry is kept as the raw string, and nothing here parses it.
        /// </summary>
        [JsonProperty("apiKeyExpiresAt")]
        public string ApiKeyExpiresAt { get; set; }

        [JsonProperty("profile")]
        public AuthorizeResponseProfile Profile { get; set; }
    }

    public class AuthorizeResponseProfile
    {
        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("login")]
        public string Login { get; set; }

        [JsonProperty("role")]
        public string Role { get; set; }

        [JsonProperty("disable")]
        public bool Disable { get; set; }
    }
}
