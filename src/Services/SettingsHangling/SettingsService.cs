using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling
{
    /// <summary>
    /// Settings of the plug-in, read from ZatcaCashRegSA.settings.json beside the plug-in assembly.
    /// </summary>
    public class SettingsService
    {
        public const string FileName = "ZatcaCashRegSA.settings.json";

        public static string PluginFolder => Path.GetDirectoryName(typeof(SettingsService).Assembly.Location);

        /// <summary>
        /// Folder of the saved invoice XML files.
        /// </summary>
        public static string StoragePath => Path.Combine(PluginFolder, "Storage");

        /// <summary>
        /// The settings last loaded, read by the store's context.
        /// </summary>
        public static SettingsService Current { get; private set; }

        public bool EnablePhase2 { get; set; }
        public bool SaveXml { get; set; }

        public string SellerName { get; set; }
        public string VatNumber { get; set; }
        public string StreetName { get; set; }
        public string BuildingNumber { get; set; }
        public string CitySubdivisionName { get; set; }
        public string CityName { get; set; }
        public string PostalZone { get; set; }
        public string CountryCode { get; set; }
        public string EgsSerialNumber { get; set; }

        public string TerminalGroupId { get; set; }
        public string TerminalId { get; set; }
        public string EInvoiceUrl { get; set; }
        public string ZatcaUrl { get; set; }
        public string CertificatesFile { get; set; }

        public string ConnectionString { get; set; }
        public double MaxSizeInMB { get; set; }
        public double WarningPercent { get; set; }
        public int StoreRetentionDays { get; set; }

        public decimal DefaultVatPercent { get; set; }
        /// <summary>
        /// ZATCA payment means code by the host's payment type name, e.g. "Cash": 10.
        /// </summary>
        public Dictionary<string, int> PaymentTypeCodes { get; set; } = new Dictionary<string, int>();

        public int HelthCheckIntervalMin { get; set; }
        public int WarningMessageIntervalMin { get; set; }
        public bool EnableWarningMessage { get; set; }
        public int FailedOrdersWindowMin { get; set; }
        public int FailedOrdersThreshold { get; set; }
        public int QueueLengthThreshold { get; set; }

        /// <summary>
        /// Every address the plug-in needs is set and the VAT number has ZATCA's 15-digit form.
        /// </summary>
        [JsonIgnore]
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(SellerName) && VatNumber != null && Regex.IsMatch(VatNumber, @"^3\d{13}3$") &&
            !string.IsNullOrWhiteSpace(EgsSerialNumber) && !string.IsNullOrWhiteSpace(TerminalId) &&
            !string.IsNullOrWhiteSpace(EInvoiceUrl) && !string.IsNullOrWhiteSpace(ZatcaUrl);

        public static SettingsService Load()
        {
            Current = JsonConvert.DeserializeObject<SettingsService>(File.ReadAllText(Path.Combine(PluginFolder, FileName)));
            return Current;
        }
    }
}
