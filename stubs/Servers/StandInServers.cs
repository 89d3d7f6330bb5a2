// Stand-in for ZATCA's reporting API and the back-office e-invoice service (in-memory, HTTP on 127.0.0.1).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZatcaParser;
using ZatcaParser.Exceptions;
using ZatcaParser.Extensions;

namespace Servers
{
    public class StandInServers : IDisposable
    {
        public const string ReportingPath = "/e-invoicing/core/invoices/reporting/single";
        private readonly ConcurrentDictionary<string, string> _invoices = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, bool> _hashes = new ConcurrentDictionary<string, bool>();
        private readonly ConcurrentDictionary<string, JObject> _orders = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentDictionary<string, string> _qrCodes = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, JObject> _terminals = new ConcurrentDictionary<string, JObject>();
        private readonly ConcurrentQueue<string> _requests = new ConcurrentQueue<string>();
        private readonly List<HttpListener> _listeners = new List<HttpListener>();

        /// <summary>Signed invoice XML text of the last reported invoice of each UUID.</summary>
        public IReadOnlyDictionary<string, string> ReportedInvoices => _invoices;
        /// <summary>Last order record of each bulk orders POST, by external_id.</summary>
        public IReadOnlyDictionary<string, JObject> Orders => _orders;
        /// <summary>QR text by talrodex_order_id.</summary>
        public IReadOnlyDictionary<string, string> QrCodes => _qrCodes;
        /// <summary>Last status body PUT for each terminal id.</summary>
        public IReadOnlyDictionary<string, JObject> TerminalStatuses => _terminals;
        /// <summary>"METHOD path -> status" of every request, oldest first.</summary>
        public IEnumerable<string> Requests => _requests;
        public Action<string> Log { get; set; } = Console.WriteLine;

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Start(int zatcaPort, int backOfficePort)
        {
            Listen(zatcaPort, Zatca);
            Listen(backOfficePort, BackOffice);
        }

        public void Dispose()
        {
            foreach (var listener in _listeners)
                listener.Close();
            _listeners.Clear();
        }

        private void Listen(int port, Func<HttpListenerRequest, string, (int, string)> handler)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            _listeners.Add(listener);
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context, port, handler));
                }
            }) { IsBackground = true, Name = "stand-in :" + port }.Start();
        }

        private void Handle(HttpListenerContext context, int port, Func<HttpListenerRequest, string, (int, string)> handler)
        {
            try
            {
                var request = context.Request;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                var (status, answer) = (500, "");
                try { (status, answer) = handler(request, body); }
                catch (Exception e) { answer = Errors("server", e.Message); }

                var line = $"{request.HttpMethod} {request.Url.PathAndQuery} -> {status}";
                _requests.Enqueue(line);
                Log?.Invoke($"[:{port}] {line}\n  request: {(body.Length > 400 ? body.Substring(0, 400) + "..." : body)}\n  answer: {answer}");
                var bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = answer.StartsWith("{") ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                // A client that went away (or a request the listener already refused) must not stop the server.
                Log?.Invoke($"[:{port}] request failed: {e.Message}");
            }
        }

        private (int, string) Zatca(HttpListenerRequest request, string body)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath.TrimEnd('/') != ReportingPath)
                return (404, "Unknown resource " + request.Url.AbsolutePath);
            if (!IsBasic(request.Headers["Authorization"]))
                return (401, "A Basic Authorization header is required.");

            JObject json;
            try { json = JObject.Parse(body); }
            catch (JsonException e) { return (400, Answer("NOT_REPORTED", "ERROR", "The body is not JSON: " + e.Message)); }
            var uuid = (string)json["uuid"];
            var errors = new List<string>();
            try
            {
                var invoice = new XmlDocument();
                invoice.LoadXml(((string)json["invoice"] ?? "").FromBase64());
                var nsmgr = new XmlNamespaceManager(invoice.NameTable);
                nsmgr.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
                nsmgr.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
                var root = invoice.DocumentElement;
                decimal Number(XmlNode node) => decimal.Parse(node?.InnerText.Trim() ?? "0", CultureInfo.InvariantCulture);

                if (root.SelectSingleNode("cbc:UUID", nsmgr)?.InnerText.Trim() != uuid)
                    errors.Add($"The invoice UUID does not match the request uuid {uuid}.");
                var hash = ZatcaSignClass.ValidateHash(invoice);
                if (hash != (string)json["invoiceHash"])
                    errors.Add($"The invoice hash {hash} does not match the request invoiceHash {json["invoiceHash"]}.");

                // Payable = the sum of the lines with VAT.
                var expected = root.SelectNodes("cac:InvoiceLine/cac:TaxTotal/cbc:RoundingAmount", nsmgr).Cast<XmlNode>().Sum(Number);
                var payable = Number(root.SelectSingleNode("cac:LegalMonetaryTotal/cbc:PayableAmount", nsmgr));
                if (payable != Math.Round(expected, 2, MidpointRounding.AwayFromZero))
                    errors.Add($"PayableAmount {payable:0.00} does not equal the sum of the lines with VAT {expected:0.00}.");
                ZatcaSignClass.ValidateQr(invoice);
            }
            catch (Exception e) when (e is XmlException || e is FormatException || e is ZatcaValidationException || e is ArgumentException)
            {
                errors.Add(e.Message);
            }

            if (errors.Any())
                return (400, Answer("NOT_REPORTED", "ERROR", errors.ToArray()));
            // Only the same invoice again is a duplicate; a refund's credit note comes under its sale's UUID.
            if (!_hashes.TryAdd((string)json["invoiceHash"], true))
                return (409, Answer("REPORTED", "ERROR", $"Invoice {uuid} was reported earlier"));
            _invoices[uuid] = ((string)json["invoice"]).FromBase64();
            return (200, Answer("REPORTED", "PASS"));
        }

        private (int, string) BackOffice(HttpListenerRequest request, string body)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var route = request.HttpMethod + " " + (path.StartsWith("/api/v2/terminals/") ? "/api/v2/terminals/" : path);
            if (!new[] { "POST /api/v1/bulk/orders", "POST /api/v1/qr_code", "GET /api/v1/qr_code", "PUT /api/v2/terminals/" }.Contains(route))
                return (404, Errors("not_found", $"No resource {request.HttpMethod} {path}"));
            if (string.IsNullOrWhiteSpace(request.Headers["Terminal-Id"]))
                return (400, Errors("terminal_id", "The Terminal-Id header is missing."));

            if (route == "GET /api/v1/qr_code")
            {
                var orderId = request.QueryString["order_id"] ?? "";
                return _qrCodes.TryGetValue(orderId, out var qr) ? (200, qr) : (404, Errors("not_found", $"No QR code for order {orderId}"));
            }

            JObject json;
            try { json = JObject.Parse(body); }
            catch (JsonException e) { return (400, Errors("invalid_body", "The body is not a JSON object: " + e.Message)); }

            if (route == "POST /api/v1/bulk/orders")
            {
                var orders = (json["orders"] as JArray)?.OfType<JObject>().ToList();
                if (orders == null || orders.Any(o => string.IsNullOrEmpty((string)o["external_id"])))
                    return (400, Errors("orders", "Every order needs an external_id."));
                foreach (var order in orders)
                    _orders[(string)order["external_id"]] = order;
                return (200, JsonConvert.SerializeObject(new { status = "ok", accepted = orders.Select(o => (string)o["external_id"]) }));
            }

            if (route == "POST /api/v1/qr_code")
            {
                var orderId = (string)json["talrodex_order_id"];
                if (string.IsNullOrEmpty(orderId) || string.IsNullOrEmpty((string)json["qr_code"]))
                    return (400, Errors("qr_code", "talrodex_order_id and qr_code are required."));
                _qrCodes[orderId] = (string)json["qr_code"];
                return (200, JsonConvert.SerializeObject(new { status = "ok", order_id = orderId }));
            }

            var terminalId = path.Substring("/api/v2/terminals/".Length);
            _terminals[terminalId] = json;
            return (200, JsonConvert.SerializeObject(new { status = "ok", terminal_id = terminalId }));
        }

        private static bool IsBasic(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
                return false;
            // Any base64 text that decodes to something containing a colon passes, whatever the
            // user and password are. ZATCA accepts only the binary security token and secret of a
            // CSID it issued.
            try { return authorization.Substring(6).Trim().FromBase64().Contains(":"); }
            catch (FormatException) { return false; }
        }

        private static string Answer(string reportingStatus, string status, params string[] errors)
        {
            return JsonConvert.SerializeObject(new
            {
                reportingStatus,
                validationResults = new { status, errorMessages = errors.Select(message => new { message }) },
            });
        }

        private static string Errors(string name, string description)
        {
            return JsonConvert.SerializeObject(new { errors = new[] { new { name, description } } });
        }
    }
}
