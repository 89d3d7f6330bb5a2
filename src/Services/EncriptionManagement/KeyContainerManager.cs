using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using ZatcaParser;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement
{
    public interface IKeyContainerManager
    {
        ZatcaCertificates Certificates { get; }
        DateTime GetExpirationDateCertificate(string certificate);
    }

    internal class KeyContainerManager : IKeyContainerManager
    {
        private readonly SettingsService _settingsService;

        public KeyContainerManager(SettingsService settingsService)
        {
            _settingsService = settingsService;
        }

        /// <summary>
        /// Read from the certificates file that settings name, relative to the plug-in folder, on
        /// every call; null when the file is missing.
        /// </summary>
        public ZatcaCertificates Certificates
        {
            get
            {
                var path = Path.Combine(SettingsService.PluginFolder, _settingsService.CertificatesFile ?? string.Empty);
                return File.Exists(path) ? File.ReadAllText(path).FromJson<ZatcaCertificates>() : null;
            }
        }

        /// <summary>
        /// The expiry date of a base64 DER X.509 certificate.
        /// </summary>
        public DateTime GetExpirationDateCertificate(string certificate)
        {
            return new X509Certificate2(Convert.FromBase64String(certificate)).NotAfter;
        }
    }
}
