// Stand-in for the ZatcaParser library's internal UBL and TLV helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace ZatcaParser
{
    internal static class Ubl
    {
        public const string InvoiceNs = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        public const string QrXPath = "cac:AdditionalDocumentReference[normalize-space(cbc:ID)='QR']";

        public static readonly Dictionary<string, string> Namespaces = new Dictionary<string, string>
        {
            { "cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2" },
            { "cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2" },
            { "ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2" },
            { "sig", "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2" },
            { "sac", "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2" },
            { "sbc", "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2" },
            { "ds", "http://www.w3.org/2000/09/xmldsig#" },
        };

        public static XmlNamespaceManager Ns(XmlDocument doc)
        {
            var nsmgr = new XmlNamespaceManager(doc.NameTable);
            foreach (var pair in Namespaces)
                nsmgr.AddNamespace(pair.Key, pair.Value);
            return nsmgr;
        }

        /// <summary>Appends a prefixed element ("cbc:ID") with optional text and attribute pairs.</summary>
        public static XmlElement Add(XmlNode parent, string name, object text = null, params string[] attributes)
        {
            var doc = parent as XmlDocument ?? parent.OwnerDocument;
            var prefix = name.Substring(0, name.IndexOf(':'));
            var element = doc.CreateElement(prefix, name.Substring(prefix.Length + 1), Namespaces[prefix]);
            if (text != null)
                element.InnerText = Convert.ToString(text, CultureInfo.InvariantCulture);
            for (var i = 0; i + 1 < attributes.Length; i += 2)
                element.SetAttribute(attributes[i], attributes[i + 1]);
            parent.AppendChild(element);
            return element;
        }

        public static XmlElement Amount(XmlNode parent, string name, decimal value)
        {
            return Add(parent, name, Money(value), "currencyID", "SAR");
        }

        public static decimal Round(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        public static string Money(decimal value)
        {
            return Round(value).ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Text(XmlDocument doc, string xpath)
        {
            return doc.DocumentElement.SelectSingleNode(xpath, Ns(doc))?.InnerText.Trim() ?? "";
        }

        /// <summary>
        /// QR tags 1-5 as the document states them: seller name, VAT number, issue time stamp,
        /// total with VAT, VAT total.
        /// </summary>
        public static string[] QrFields(XmlDocument doc)
        {
            return new[]
            {
                Text(doc, "cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName"),
                Text(doc, "cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme/cbc:CompanyID"),
                Text(doc, "cbc:IssueDate") + "T" + Text(doc, "cbc:IssueTime"),
                Text(doc, "cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount"),
                Text(doc, "cac:TaxTotal/cbc:TaxAmount"),
            };
        }

        /// <summary>Removes the parts that signing adds: extensions, cac:Signature and the QR reference.</summary>
        public static void RemoveSignatureParts(XmlDocument doc)
        {
            var parts = doc.DocumentElement.SelectNodes("ext:UBLExtensions | cac:Signature | " + QrXPath, Ns(doc));
            foreach (var node in parts.Cast<XmlNode>().ToList())
                node.ParentNode.RemoveChild(node);
        }

        /// <summary>Drops whitespace-only text nodes, so indentation does not change the hash.</summary>
        public static void StripWhitespace(XmlNode node)
        {
            foreach (var child in node.ChildNodes.Cast<XmlNode>().ToList())
            {
                if (child.NodeType == XmlNodeType.Whitespace || child.NodeType == XmlNodeType.SignificantWhitespace)
                    node.RemoveChild(child);
                else if (child.HasChildNodes)
                    StripWhitespace(child);
            }
        }

        /// <summary>Decodes base64, accepting PEM armour and line breaks around it.</summary>
        public static byte[] FromBase64Der(string text)
        {
            var lines = (text ?? "").Split('\n').Where(l => !l.StartsWith("-----"));
            return Convert.FromBase64String(string.Concat(lines).Replace("\r", "").Replace(" ", ""));
        }
    }

    /// <summary>ZATCA QR payload: tag byte, length byte, value bytes, repeated; base64 encoded.</summary>
    internal static class Tlv
    {
        public static string Encode(IEnumerable<byte[]> values)
        {
            var stream = new MemoryStream();
            var tag = 1;
            foreach (var value in values)
            {
                if (value.Length > 255)
                    throw new ArgumentException($"QR tag {tag} is longer than 255 bytes.");
                stream.WriteByte((byte)tag++);
                stream.WriteByte((byte)value.Length);
                stream.Write(value, 0, value.Length);
            }

            return Convert.ToBase64String(stream.ToArray());
        }

        public static byte[] Utf8(string text)
        {
            return Encoding.UTF8.GetBytes(text ?? "");
        }

        public static Dictionary<int, byte[]> Decode(string base64)
        {
            var bytes = Convert.FromBase64String(base64.Trim());
            var result = new Dictionary<int, byte[]>();
            for (var i = 0; i < bytes.Length;)
            {
                if (i + 2 > bytes.Length || i + 2 + bytes[i + 1] > bytes.Length)
                    throw new FormatException("Truncated QR TLV data.");
                result[bytes[i]] = bytes.Skip(i + 2).Take(bytes[i + 1]).ToArray();
                i += 2 + bytes[i + 1];
            }

            return result;
        }
    }
}
