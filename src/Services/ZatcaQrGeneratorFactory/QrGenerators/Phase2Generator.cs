/*
 * Produces a phase 2 QR. It reads the last stored order hash and generates signed XML chained to
 * it. It records the request in storage with the new and previous hashes, and optionally saves the
 * signed XML to a file. It returns the QR taken from the signed document. If XML generation
 * throws, nothing is recorded.
 */
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;
using System;
using System.IO;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaQrGeneratorFactory.QrGenerators
{
    internal class Phase2Generator : IQrGenerator
    {
        private readonly IZatcaStorage _zatcaStorage;
        private readonly IXmlDataGenerator _xmlDataGenerator;
        private readonly SettingsService _settingsService;

        public Phase2Generator(
            IZatcaStorage zatcaStorage,
            IXmlDataGenerator xmlDataGenerator,
            SettingsService settingsService
            )
        {
            _zatcaStorage = zatcaStorage;
            _xmlDataGenerator = xmlDataGenerator;
            _settingsService = settingsService;
        }

        public string GetQR(ChequeTask chequeTask, InvoiceData invoiceData, DateTime issuedAt, ShiftData shiftData)
        {
            // Read before generation, because the new invoice must embed the hash of the preceding
            // one.
            var previousInvoiceHash = _zatcaStorage.GetLastOrderHash();
            var xmlData = _xmlDataGenerator.GenerateXmlData(invoiceData, chequeTask, issuedAt, previousInvoiceHash);

            // Stored before the optional file write, so a failing write still leaves the request
            // recorded.
            _zatcaStorage.AddRequestBeforeSend(chequeTask, shiftData, issuedAt, xmlData.ZatcaHash, previousInvoiceHash);

            if (_settingsService.SaveXml)
                File.WriteAllText(_zatcaStorage.QRFileName(chequeTask), xmlData.SignedDocument);

            return xmlData.ZatcaQr;
        }
    }
}
