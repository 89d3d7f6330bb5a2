// Stand-in for the ZatcaParser library's signing, invoice hash and QR validation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using ZatcaParser.Exceptions;
using static ZatcaParser.Ubl;

namespace ZatcaParser
{
    /// <summary>
    /// Invoice hash, signature and phase 2 QR. The signature is SHA256withECDSA (deterministic k,
    /// RFC 6979) over the 32 bytes of the invoice hash, DER encoded, base64 in the document.
    /// </summary>
    public static class ZatcaSignClass
    {
        /// <summary>Hash that starts a chain: base64 of the hex text of SHA-256("0").</summary>
        public static string NullPIH { get; } = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            string.Concat(Sha256(Encoding.UTF8.GetBytes("0")).Select(b => b.ToString("x2")))));

        /// <summary>
        /// Base64 SHA-256 of the canonical (C14N 1.0, whitespace-only text dropped) invoice
        /// without ext:UBLExtensions, cac:Signature and the QR reference: the same for the
        /// unsigned and the signed document and for the signed one re-read from its text.
        /// </summary>
        public static string ValidateHash(XmlDocument xml)
        {
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.LoadXml(xml.OuterXml);
            RemoveSignatureParts(doc);
            StripWhitespace(doc.DocumentElement);
            var transform = new XmlDsigC14NTransform(false);
            transform.LoadInput(doc);
            using (var stream = (Stream)transform.GetOutput(typeof(Stream)))
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Returns a signed copy: ext:UBLExtensions with a compact ds:Signature, cac:Signature and
        /// the phase 2 QR (tags 1-5 from the document, 6 hash text, 7 signature base64 text,
        /// 8 DER SubjectPublicKeyInfo, 9 the certificate's signature bytes).
        /// </summary>
        public static XmlDocument SignXml(XmlDocument xml, string certificate, string privateKey)
        {
            var doc = (XmlDocument)xml.CloneNode(true);
            RemoveSignatureParts(doc);
            var certificateDer = FromBase64Der(certificate);
            var cert = new X509CertificateParser().ReadCertificate(certificateDer);
            var key = ReadPrivateKey(privateKey);
            var certificateKey = (ECPublicKeyParameters)cert.GetPublicKey();
            if (!certificateKey.Q.Equals(key.Parameters.G.Multiply(key.D).Normalize()))
                throw new ArgumentException("The private key does not belong to the certificate.");

            var hash = ValidateHash(doc);
            var signer = new DsaDigestSigner(new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest())), new Sha256Digest());
            signer.Init(true, key);
            var hashBytes = Convert.FromBase64String(hash);
            signer.BlockUpdate(hashBytes, 0, hashBytes.Length);
            var signature = Convert.ToBase64String(signer.GenerateSignature());

            var root = doc.DocumentElement;
            var extensions = Add(root, "ext:UBLExtensions");
            root.PrependChild(extensions);
            var extension = Add(extensions, "ext:UBLExtension");
            Add(extension, "ext:ExtensionURI", "urn:oasis:names:specification:ubl:dsig:enveloped:xades");
            var info = Add(Add(Add(extension, "ext:ExtensionContent"), "sig:UBLDocumentSignatures"), "sac:SignatureInformation");
            Add(info, "cbc:ID", "urn:oasis:names:specification:ubl:signature:1");
            Add(info, "sbc:ReferencedSignatureID", "urn:oasis:names:specification:ubl:signature:Invoice");
            var dsSignature = Add(info, "ds:Signature", null, "Id", "signature");
            var signedInfo = Add(dsSignature, "ds:SignedInfo");
            Add(signedInfo, "ds:CanonicalizationMethod", null, "Algorithm", "http://www.w3.org/TR/2001/REC-xml-c14n-20010315");
            Add(signedInfo, "ds:SignatureMethod", null, "Algorithm", "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256");
            var reference = Add(signedInfo, "ds:Reference", null, "Id", "invoiceSignedData", "URI", "");
            Add(reference, "ds:DigestMethod", null, "Algorithm", "http://www.w3.org/2001/04/xmlenc#sha256");
            Add(reference, "ds:DigestValue", hash);
            Add(dsSignature, "ds:SignatureValue", signature);
            Add(Add(Add(dsSignature, "ds:KeyInfo"), "ds:X509Data"), "ds:X509Certificate", Convert.ToBase64String(certificateDer));

            var qr = Tlv.Encode(QrFields(doc).Select(Tlv.Utf8).Concat(new[]
            {
                Tlv.Utf8(hash),
                Tlv.Utf8(signature),
                cert.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded(),
                cert.GetSignature(),
            }));

            // UBL order: ... AdditionalDocumentReference (ICV, PIH, QR), Signature, AccountingSupplierParty.
            var supplier = root.SelectSingleNode("cac:AccountingSupplierParty", Ns(doc));
            var qrReference = Add(root, "cac:AdditionalDocumentReference");
            Add(qrReference, "cbc:ID", "QR");
            Add(Add(qrReference, "cac:Attachment"), "cbc:EmbeddedDocumentBinaryObject", qr, "mimeCode", "text/plain");
            root.InsertBefore(qrReference, supplier);
            var ublSignature = Add(root, "cac:Signature");
            Add(ublSignature, "cbc:ID", "urn:oasis:names:specification:ubl:signature:Invoice");
            Add(ublSignature, "cbc:SignatureMethod", "urn:oasis:names:specification:ubl:dsig:enveloped:xades");
            root.InsertBefore(ublSignature, supplier);
            return doc;
        }

        /// <summary>
        /// Checks the embedded QR against the document: tags 1-5, the invoice hash, the signature
        /// (verified with the QR's public key), and the certificate's key and signature.
        /// </summary>
        public static void ValidateQr(XmlDocument signed)
        {
            var nsmgr = Ns(signed);
            var qrNode = signed.DocumentElement.SelectSingleNode(QrXPath + "/cac:Attachment/cbc:EmbeddedDocumentBinaryObject", nsmgr)
                ?? throw new ZatcaValidationException("The document has no QR code.");
            var tags = DecodeQr(qrNode.InnerText);
            var names = new[] { "seller name", "VAT number", "time stamp", "total with VAT", "VAT total", "invoice hash", "signature" };
            var expected = QrFields(signed).Concat(new[]
            {
                ValidateHash(signed),
                Text(signed, "ext:UBLExtensions//ds:SignatureValue"),
            }).ToArray();
            for (var i = 0; i < expected.Length; i++)
            {
                var actual = Encoding.UTF8.GetString(tags[i + 1]);
                if (actual != expected[i])
                    throw new ZatcaValidationException($"QR {names[i]} '{actual}' does not match the document ('{expected[i]}').");
            }

            try
            {
                var publicKey = PublicKeyFactory.CreateKey(tags[8]);
                var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
                verifier.Init(false, publicKey);
                var hashBytes = Convert.FromBase64String(expected[5]);
                verifier.BlockUpdate(hashBytes, 0, hashBytes.Length);
                if (!verifier.VerifySignature(Convert.FromBase64String(expected[6])))
                    throw new ZatcaValidationException("The QR signature does not verify with the QR public key.");

                var certificateText = Text(signed, "ext:UBLExtensions//ds:X509Certificate");
                var cert = new X509CertificateParser().ReadCertificate(Convert.FromBase64String(certificateText));
                if (!cert.CertificateStructure.SubjectPublicKeyInfo.GetDerEncoded().SequenceEqual(tags[8]))
                    throw new ZatcaValidationException("The QR public key is not the key of the signing certificate.");
                if (!cert.GetSignature().SequenceEqual(tags[9]))
                    throw new ZatcaValidationException("The QR certificate signature does not match the signing certificate.");
            }
            catch (Exception e) when (!(e is ZatcaValidationException))
            {
                throw new ZatcaValidationException("The QR signature data cannot be read: " + e.Message, e);
            }
        }

        private static Dictionary<int, byte[]> DecodeQr(string qr)
        {
            try
            {
                var tags = Tlv.Decode(qr);
                var missing = Enumerable.Range(1, 9).Where(t => !tags.ContainsKey(t)).ToList();
                if (missing.Any())
                    throw new ZatcaValidationException("The QR code lacks tags " + string.Join(", ", missing) + ".");
                return tags;
            }
            catch (FormatException e)
            {
                throw new ZatcaValidationException("The QR code is not valid base64 TLV data.", e);
            }
        }

        /// <summary>Reads a base64 DER EC private key, SEC1 (RFC 5915) or PKCS#8; SEC1 without curve is secp256k1.</summary>
        private static ECPrivateKeyParameters ReadPrivateKey(string privateKey)
        {
            var der = FromBase64Der(privateKey);
            var sequence = Asn1Sequence.GetInstance(der);
            if (sequence.Count < 2 || !(sequence[1] is Asn1OctetString))
                return (ECPrivateKeyParameters)PrivateKeyFactory.CreateKey(der);

            var sec1 = ECPrivateKeyStructure.GetInstance(sequence);
            var curve = sec1.Parameters as DerObjectIdentifier ?? SecObjectIdentifiers.SecP256k1;
            return new ECPrivateKeyParameters("EC", sec1.GetKey(), curve);
        }

        private static byte[] Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(data);
        }
    }
}
