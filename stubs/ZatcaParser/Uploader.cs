// Stand-in for the ZatcaParser library's HTTP client of the ZATCA API.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using ZatcaParser.Dtos;

namespace ZatcaParser
{
    public interface IUploader
    {
        (TResponse Response, ErrorResponse Error) SendDirectRequest<TRequest, TResponse>(TRequest request);
    }

    /// <summary>POSTs requests as JSON to the ZATCA API under a base URL such as ".../e-invoicing/core".</summary>
    public class ZatcaUploader : IUploader
    {
        private static readonly Dictionary<EnumCommand, string> Paths = new Dictionary<EnumCommand, string>
        {
            { EnumCommand.Reporting, "/invoices/reporting/single" },
        };

        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly string _baseUrl;

        public ZatcaUploader(string baseUrl)
        {
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        public (TResponse Response, ErrorResponse Error) SendDirectRequest<TRequest, TResponse>(TRequest request)
        {
            if (!(request is ZatcaInvoiceRequest zatcaRequest))
                throw new NotSupportedException($"Cannot send a {typeof(TRequest).Name}.");

            var status = (HttpStatusCode)0;
            string body;
            try
            {
                var message = new HttpRequestMessage(HttpMethod.Post, _baseUrl + Paths[zatcaRequest.Command])
                {
                    Content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json"),
                };
                foreach (var header in zatcaRequest.Headers)
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);

                using (var response = Client.SendAsync(message).GetAwaiter().GetResult())
                {
                    status = response.StatusCode;
                    body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var parsed = TryParse<TResponse>(body);
                    if (response.IsSuccessStatusCode && parsed != null)
                        return (parsed, null);
                    if (parsed != null)
                        return (parsed, new ErrorResponse { StatusCode = status });
                    if (string.IsNullOrWhiteSpace(body))
                        body = $"HTTP {(int)status} {response.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                var inner = e.InnerException?.Message;
                body = inner != null && inner != e.Message ? e.Message + " " + inner : e.Message;
            }

            return (default, new ErrorResponse { StatusCode = status, Errors = new List<string> { body } });
        }

        /// <summary>The body as TResponse when it is a JSON object naming at least one of its properties.</summary>
        private static TResponse TryParse<TResponse>(string body)
        {
            try
            {
                var json = JObject.Parse(body);
                var contract = JsonSerializer.CreateDefault().ContractResolver.ResolveContract(typeof(TResponse)) as JsonObjectContract;
                if (contract == null || !json.Properties().Any(p => contract.Properties.GetClosestMatchProperty(p.Name) != null))
                    return default;
                return json.ToObject<TResponse>();
            }
            catch (JsonException)
            {
                return default;
            }
        }
    }
}
