/*
 * HTTP client for the e-invoice service. It stores per-order invoice payloads in local storage,
 * posts order batches and QR codes, reads QR codes back, and PUTs the plugin status. Every call
 * goes through Send, which serializes the body to JSON and adds a fresh request id and the
 * terminal headers. SendMessage then blocks on the response and throws an ArgumentException named
 * after the status code when the call fails, optionally showing the service's errors to the
 * cashier first. TrySend turns any failure into null, and FindQrCode turns a not-found reply into
 * null while letting other failures through.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Device.Tasks;
using Resto.Front.Api.ZatcaCashRegSA.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.Lifecycle;
using Resto.Front.Api.ZatcaCashRegSA.Resources;
using Resto.Front.Api.ZatcaCashRegSA.Services.EncriptionManagement;
using Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice.DTO;
using Resto.Front.Api.ZatcaCashRegSA.Services.SettingsHangling;
using Resto.Front.Api.ZatcaCashRegSA.Configuration.DI;
using Newtonsoft.Json;
using ZatcaParser.Extensions;
using Resto.Front.Api.ZatcaCashRegSA.DAL;
using Resto.Front.Api.ZatcaCashRegSA.Services.ZatcaInvoiceFactory;
using Resto.Front.Api.ZatcaCashRegSA.DAL.Entities;
using ZatcaParser.Dtos;
using Resto.Front.Api.ZatcaCashRegSA.Services.ShiftDataManager;

namespace Resto.Front.Api.ZatcaCashRegSA.Services.TalrodexEInvoice
{
    public class TalrodexEInvoiceClient : ITalrodexEInvoiceClient
    {
        private const string MT_JSON = "application/json";
        private const string DefaultAPIPath = "/api/v1";
        private const string InvoiceRequestPath = "/bulk/orders";
        private const string QRRequestPath = "/qr_code";
        /// <summary>
        /// Appended to the bare EInvoiceUrl rather than to the /api/v1 base, with the terminal id
        /// at the end.
        /// </summary>
        private const string TerminalStatusPath = "/api/v2/terminals/";
        /// <summary>
        /// How long the cashier error message built by ShowErrorMessage stays visible.
        /// </summary>
        private static readonly TimeSpan _errorMessageTimeout = TimeSpan.FromSeconds(30);
        private readonly string _baseURL;
        private readonly string _terminalStatusUrl;
        private readonly IZatcaStorage _zatcaStorage;
        private readonly HttpClient _httpClient;
        private readonly string _terminalGroupId;
        private readonly string _terminalId;
        private readonly string _egsSerialNumber;
        private readonly IKeyContainerManager _keyContainerManager;

        public TalrodexEInvoiceClient(SettingsService settingsService, IZatcaStorage zatcaStorage,
            IKeyContainerManager keyContainerManager, HttpClient httpClient)
        {
            _terminalGroupId = settingsService.TerminalGroupId;
            _terminalId = settingsService.TerminalId;
            _egsSerialNumber = settingsService.EgsSerialNumber;
            // Invoice and QR calls use this base, so orders go to EInvoiceUrl +
            // "/api/v1/bulk/orders".
            _baseURL = settingsService.EInvoiceUrl + DefaultAPIPath;
            _terminalStatusUrl = settingsService.EInvoiceUrl + TerminalStatusPath + _terminalId;
            _zatcaStorage = zatcaStorage;
            _keyContainerManager = keyContainerManager;
            _httpClient = httpClient;
            // These change the injected HttpClient itself. HttpClient rejects Timeout changes
            // after it has sent its first request, so this constructor must run before that.
            _httpClient.DefaultRequestHeaders.Add("User-Agent", "zatcaPlugin");
            _httpClient.Timeout = TimeSpan.FromSeconds(30);
        }

        public void AddOrUpdateInvoice(ChequeTask chequeTask, bool isSuccess, ZatcaInvoiceRequest request, ZatcaInvoiceResponse response,
            string fixedXml, ShiftData shiftData, Order order, InvoiceData zatcaInvoiceData, string lastPIH)
        {
            // A successful result still replaces a stored invoice; only a failure is ignored when
            // one already exists.
            if (order.Invoice != null && !isSuccess)
                return; //order already sent sometime, this is a retrying scenario

            var menaServiceRequest = new MenaServiceRequest()
            {
                Orders = new List<MenaServiceRequestOrder>(1) {GenerateRequest(chequeTask, isSuccess, request, response, fixedXml, shiftData, order, zatcaInvoiceData, lastPIH) }
            };
            // Nothing is sent here. The status comes from the response's validation results (null
            // when either is missing), and the stored JSON wraps the single order.
            _zatcaStorage.AddOrUpdateEInvoice(order, response?.ValidationResults?.Status, menaServiceRequest.ToJson());
        }

        public void SendInvoice(MenaServiceRequest request)
        {
            Send(HttpMethod.Post, new Uri(_baseURL + InvoiceRequestPath), request, MT_JSON);
        }


        public void SendPluginStatus(PluginStatusData pluginStatusData)
        {
            // Failures are swallowed and no cashier message appears, so a status report never
            // throws from here.
            TrySend(HttpMethod.Put, new Uri(_terminalStatusUrl), pluginStatusData, MT_JSON);
        }

        public void SendQrCode(Guid orderId, string qrCode)
        {
            // The Guid uses its default hyphenated string form.
            var qrData = new QRData { TalrodexOrderId = orderId.ToString(), QrCode = qrCode };
            Send(HttpMethod.Post, new Uri(_baseURL + QRRequestPath), qrData, MT_JSON);
        }

        public string GetQrCode(Guid orderId)
        {
            PluginLog.StartMethod(PluginContext.Log);
            var request = new Uri($"{_baseURL}{QRRequestPath}?order_id={orderId}");
            // Any failure, including not found, returns null, so callers cannot tell an error from
            // a missing code.
            string qrCode = TrySend(HttpMethod.Get, request);
            PluginLog.FinishMethod(PluginContext.Log);
            return qrCode;
        }

        public string FindQrCode(Guid orderId)
        {
            PluginLog.StartMethod(PluginContext.Log);
            try
            {
                Uri request = new Uri($"{_baseURL}{QRRequestPath}?order_id={orderId}");
                // The cashier message is suppressed. A 404 surfaces as
                // ArgumentException("NotFound") from SendMessage and is mapped to null; other
                // failures propagate.
                string response = Send(HttpMethod.Get, request, notifyCashierOnError: false);
                // A blank body is treated the same as not found.
                return string.IsNullOrWhiteSpace(response) ? null : response;
            }
            catch (ArgumentException exception) when (exception.Message == "NotFound")
            {
                return null;
            }
            finally
            {
                PluginLog.FinishMethod(PluginContext.Log);
            }
        }

        private string Send(HttpMethod httpMethod, Uri uri, object content = null,
            string mediaType = MT_JSON, bool notifyCashierOnError = true)
        {
            var request = new HttpRequestMessage
            {
                Method = httpMethod,
                RequestUri = uri
            };

            if (content != null)
            {
                // Serialized with default Newtonsoft settings, and the full body is written to the
                // debug log.
                var contentStr = JsonConvert.SerializeObject(content);
                PluginLog.DebugInfo(PluginContext.Log, "Content: " + contentStr);
                request.Content = new StringContent(contentStr, Encoding.UTF8, mediaType);
            }

            // Each call gets a new Request-Id, so a repeated call is not marked as the same
            // request.
            request.Headers.Add("Request-Id", Guid.NewGuid().ToString());
            request.Headers.Add("Terminals-Group-Id", _terminalGroupId);
            request.Headers.Add("Terminal-Id", _terminalId);
            return SendMessage(request, notifyCashierOnError);
        }

        private string TrySend(HttpMethod httpMethod, Uri uri, object content = null, string mediaType = MT_JSON)
        {
            try
            {
                return Send(httpMethod, uri, content, mediaType, notifyCashierOnError: false);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private string SendMessage(HttpRequestMessage request, bool notifyCashierOnError)
        {
            PluginLog.StartMethod(PluginContext.Log);
            try
            {
                // Blocks on the async call. The response is disposed when the try block leaves,
                // and the body is read first so an error body is available for the message below.
                using var response = _httpClient.SendAsync(request).GetAwaiter().GetResult();
                var responseString = TryReadContent(response);

                if (!response.IsSuccessStatusCode)
                {
                    if (notifyCashierOnError)
                    {
                        // The error body is parsed as EInvoiceErrors for the cashier before the
                        // exception is thrown.
                        ShowErrorMessage(responseString.TryDeserialize<EInvoiceErrors>());
                    }
                    // The message is the status name, e.g. 404 gives "NotFound", which FindQrCode
                    // matches on. This exception is logged and rethrown by the general catch
                    // below, because ArgumentNullException does not catch its base type.
                    throw new ArgumentException(response.StatusCode.ToString());
                }

                // FinishMethod is logged only on success; every catch below logs and rethrows.
                PluginLog.FinishMethod(PluginContext.Log);
                return responseString;
            }
            catch (ArgumentNullException e)
            {
                PluginLog.DebugError(PluginContext.Log, $"{nameof(ArgumentNullException)}", e);
                throw;
            }
            catch (InvalidOperationException e)
            {
                PluginLog.DebugError(PluginContext.Log, $"{nameof(InvalidOperationException)}", e);
                throw;
            }
            catch (HttpRequestException e)
            {
                PluginLog.DebugError(PluginContext.Log, $"HttpRequestException :: {request.Method}", e);
                throw;
            }
            catch (TaskCanceledException e)
            {
                // An HttpClient timeout, set to 30 seconds in the constructor, arrives here.
                PluginLog.DebugError(PluginContext.Log, $"{nameof(TaskCanceledException)}", e);
                throw;
            }
            catch (Exception e)
            {
                PluginLog.DebugError(PluginContext.Log, $"Exception", e);
                throw;
            }
        }

        private static string TryReadContent(HttpResponseMessage response)
        {
            // Status code and URI, used to tag both the logged body and a read failure.
            var reference = $"{(int)response.StatusCode} {response.RequestMessage?.RequestUri}";
            try
            {
                var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                PluginLog.DebugInfo(PluginContext.Log, "<= " + reference + ": " + responseText);
                return responseText;
            }
            catch (Exception e)
            {
                PluginLog.DebugError(PluginContext.Log, reference, e);
                // A read failure yields null, so the caller still checks the status code with no
                // body.
                return null;
            }
        }

        private static void ShowErrorMessage(EInvoiceErrors eInvoiceErrors)
        {
            // Nothing is shown when the body had no parseable errors.
            if (eInvoiceErrors?.Errors == null || eInvoiceErrors.Errors.Count == 0)
                return;
            // Example: descriptions "A" and "B" become "A; B", which is inserted into the
            // localized EInvoiceSendFailed text.
            var allErrorsText = string.Join("; ", eInvoiceErrors.Errors.Select(error => error.Description));
            var messageToCashier = string.Format(Language.EInvoiceSendFailed, allErrorsText);
            PluginContext.Operations.AddErrorMessage(messageToCashier, "Zatca CR", _errorMessageTimeout);
        }

        /// <summary>
        /// Gross sales come from the cheque total; net and VAT are sums over the invoice lines, or
        /// zero when there is no invoice data, each passed through Round2. ZATCA response, hash,
        /// UUID and shift fields are null when their source is null.
        /// </summary>
        private MenaServiceRequestOrder GenerateRequest(ChequeTask chequeTask, bool isSuccess, ZatcaInvoiceRequest request,
            ZatcaInvoiceResponse response, string fixedXml, ShiftData shiftData, Order order, InvoiceData zatcaInvoiceData, string lastPIH)
        {
            return new MenaServiceRequestOrder
            {
                ExternalId = chequeTask.OrderId.ToString(),
                Status = isSuccess ? MenaServiceRequestOrderStatus.Success : MenaServiceRequestOrderStatus.Failed,
                GrossSales = chequeTask.ResultSum.Round2(),
                NetSales = zatcaInvoiceData != null
                    ? zatcaInvoiceData.InvoiceLine.Sum(i => i.NettoResultSum).Round2()
                    : decimal.Zero,
                VatAmount = zatcaInvoiceData != null
                    ? zatcaInvoiceData.InvoiceLine.Sum(i => i.TaxResultSum).Round2()
                    : decimal.Zero,
                ZatcaResponse = response != null ? response.ToJson() : null,
                InvoiceHash = request?.InvoiceHash,
                Pih = lastPIH,
                EgsSerialNumber = _egsSerialNumber,
                CsidId = _keyContainerManager.Certificates?.ZatcaCsId,
                ShiftNumber = shiftData != null ? shiftData.ShiftNumber.ToString() : null,
                ZatcaUuid = request?.Uuid,
                Number = chequeTask.OrderNumber,
                CreatedAt = chequeTask.OpenTime.ToUniversalTime(),
                ZatcaTime = order.CompletedAt,
                Type = chequeTask.IsRefund || chequeTask.IsCancellation ? "refund" : "sale",
                FiscalData = isSuccess ? fixedXml : null,
                RenderedReceipt = isSuccess ? "fixXml" : null, //stub
                AccountingDay = shiftData?.Date,
                Email = chequeTask.OfdEmail
            };
        }
    }
}
