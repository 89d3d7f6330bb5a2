/*
 * Turns prepared invoice data and a cheque task into a signed invoice XML document. The
 * certificates are read from the key container once, at construction. GenerateXmlData builds the
 * XML and signs it with the production certificate id and private key. It validates the QR,
 * computes the hash, and packages the signed text, the QR payload from the document, the hash and
 * basic-auth headers.
 */
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.Data.Device.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ZatcaParser;
using ZatcaParser.Extensions;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.XmlDataGenerator
{
    internal class XmlDataGenerator : IXmlDataGenerator
    {
        private ZatcaCertificates _certificates;

        public XmlDataGenerator(IKeyContainerManager keyContainerManager)
        {
            _certificates = keyContainerManager.Certificates;
        }

        public XmlData GenerateXmlData(InvoiceData invoiceData, ChequeTask chequeTask, DateTime issuedDateTime, string previousInvoiceHash)
        {
            PluginLog.StartMethod(PluginContext.Log, nameof(GenerateXmlData));

            PluginLog.DebugInfo(PluginContext.Log, $"Order number: {chequeTask.OrderNumber}");

            // A cancellation or refund is flagged as a return. The previous invoice hash is
            // embedded, which chains each invoice to the one before it.
            var documentXml = invoiceData.Invoice.GenerateInvoice(
                chequeTask.OrderId.ToString(),
                invoiceData.GuestName,
                chequeTask.OrderNumber.ToString(),
                invoiceData.InvoiceLine.ToList(),
                invoiceData.Payments,
                chequeTask.IsCancellation || chequeTask.IsRefund,
                issuedDateTime,
                null,
                chequeTask.ResultSum,
                previousInvoiceHash
                );

            PluginLog.DebugInfo(PluginContext.Log, nameof(ZatcaSignClass.SignXml));
            var signedDocument = ZatcaSignClass.SignXml(documentXml, _certificates.ZatcaProdId, _certificates.ZatcaPrivateKey);

            PluginLog.DebugInfo(PluginContext.Log, "QrValidate");
            ZatcaSignClass.ValidateQr(signedDocument);

            PluginLog.DebugInfo(PluginContext.Log, nameof(ZatcaSignClass.ValidateHash));
            // The hash is taken from the unsigned documentXml, not from the signed document.
            var zatcaHash = ZatcaSignClass.ValidateHash(documentXml);

            PluginLog.FinishMethod(PluginContext.Log, nameof(GenerateXmlData));

            return new XmlData
            {
                SignedDocument = signedDocument.FixXml(),
                ZatcaQr = GetQrFromSignedDocument(signedDocument),
                ZatcaHash = zatcaHash,
                Headers = GetHeaders()
            };
        }

        private Dictionary<string, string> GetHeaders()
        {
            // The production id is Base64-encoded first, then joined to the password with a colon,
            // and the whole pair is Base64-encoded again.
            var encodedUsername = ZatcaExtensions.Base64Encode(ZatcaExtensions.Base64Encode(_certificates.ZatcaProdId) + ":" + _certificates.ZatcaProdIdPwd);
            return new Dictionary<string, string>
            {
                {"Authorization", "Basic " + encodedUsername},
                {"Accept-Version", "V2"},
                {"accept-language", "en"},
            };
        }

        private static string GetQrFromSignedDocument(XmlDocument signedDocument)
        {
            var nsmgr = new XmlNamespaceManager(signedDocument.NameTable);
            nsmgr.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            nsmgr.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");

            // Takes the first AdditionalDocumentReference whose ID contains "QR". If no such node
            // exists, SelectSingleNode returns null and reading InnerText throws.
            return signedDocument.SelectSingleNode("//cac:AdditionalDocumentReference[cbc:ID[contains(.,\"QR\")]]/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", nsmgr).InnerText;
        }
    }
}
