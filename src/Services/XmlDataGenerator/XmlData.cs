/*
 * Carries one generated invoice's signed XML text, QR payload, hash and request headers.
 */
using System.Collections.Generic;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator
{
    internal class XmlData
    {
        public string SignedDocument { get; set; }
        public string ZatcaQr { get; set; }
        public string ZatcaHash { get; set; }
        public Dictionary<string, string> Headers { get; set; }
    }
}
