/*
 * Creates SDK objects and arrays through Json.NET with a default serializer. A JObject whose keys
 * match property names fills a new instance, and properties with no key are not set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ClosedOrderSender.ChequeTaskFactory
{
    internal static class SdkDtoBuilder
    {
        internal static T Create<T>(JObject properties)
        {
            var serializer = JsonSerializer.CreateDefault();
            return properties.ToObject<T>(serializer);
        }

        internal static JArray ToJArray<T>(IEnumerable<T> items)
        {
            var serializer = JsonSerializer.CreateDefault();
            return JArray.FromObject(items, serializer);
        }
    }
}
