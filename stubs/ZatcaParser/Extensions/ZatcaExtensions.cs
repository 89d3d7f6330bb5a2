// Stand-in for the ZatcaParser library's string and XML helpers.
using System;
using System.IO;
using System.Text;
using System.Xml;

namespace ZatcaParser.Extensions
{
    public static class ZatcaExtensions
    {
        /// <summary>Base64 of the UTF-8 bytes of the text.</summary>
        public static string Base64Encode(this string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>UTF-8 text of a base64 string.</summary>
        public static string FromBase64(this string base64)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        /// <summary>
        /// The document as indented UTF-8 XML text (no BOM) with an XML declaration, ready to send or
        /// save. Indentation does not change the invoice hash.
        /// </summary>
        public static string FixXml(this XmlDocument xml)
        {
            var settings = new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = true };
            using (var stream = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(stream, settings))
                {
                    writer.WriteStartDocument();
                    xml.DocumentElement.WriteTo(writer);
                    writer.WriteEndDocument();
                }

                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }
    }
}
