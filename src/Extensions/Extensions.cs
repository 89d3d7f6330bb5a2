using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Device.Tasks;
using ZatcaParser.Dtos;

namespace Resto.Front.Api.ZatcaCashRegSA.Extensions
{
    public static class Extensions
    {
        public static string ToJson(this object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// A null or empty text gives the type's default.
        /// </summary>
        public static T FromJson<T>(this string json)
        {
            return string.IsNullOrEmpty(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }

        public static byte[] ToJsonBinary(this object value)
        {
            return Encoding.UTF8.GetBytes(value.ToJson());
        }

        public static T FromJsonBinary<T>(this byte[] data)
        {
            return data == null ? default : Encoding.UTF8.GetString(data).FromJson<T>();
        }

        /// <summary>
        /// Returns the default instead of throwing when the text is not the expected JSON.
        /// </summary>
        public static T TryDeserialize<T>(this string json)
        {
            try
            {
                return json.FromJson<T>();
            }
            catch (JsonException)
            {
                return default;
            }
        }

        public static DateTime TruncateToSeconds(this DateTime dateTime)
        {
            return new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, dateTime.Kind);
        }

        public static decimal Round2(this decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// The QR text as the host's cheque markup element; null for a blank text.
        /// </summary>
        public static XElement GenerateCheque(this string qr)
        {
            return string.IsNullOrWhiteSpace(qr) ? null : new XElement("qrcode", qr);
        }

        /// <summary>
        /// The cheque as it reads back from the store, so that numbers and times are formatted the
        /// same at printing and at sending, and the invoice hash fixed at printing matches.
        /// </summary>
        public static ChequeTask ToStoredForm(this ChequeTask chequeTask)
        {
            return chequeTask.ToJsonBinary().FromJsonBinary<ChequeTask>();
        }

        /// <summary>
        /// A conflict body that still says REPORTED means the invoice was reported earlier.
        /// </summary>
        public static bool IsReportedEarlier(this ZatcaInvoiceResponse response)
        {
            return string.Equals(response.ReportingStatus, "REPORTED", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// A copy that reads as an accepted report, so the stored e-invoice status is not ERROR.
        /// </summary>
        public static ZatcaInvoiceResponse AsSuccessfulCopy(this ZatcaInvoiceResponse response)
        {
            return new ZatcaInvoiceResponse
            {
                ReportingStatus = response.ReportingStatus,
                ValidationResults = new ValidationResults { Status = "PASS", ErrorMessages = new List<ValidationMessage>() }
            };
        }
    }
}
