/*
 * Fetches pending orders and checks whether the configured server is reachable, using HTTP GET.
 * Every outcome is folded into a ServerResponse instead of being thrown. Both public calls go
 * through GetAsync, which builds the URL from ServerBaseUrl and the escaped EquipmentId and maps
 * the status and body. GetPendingOrdersAsync then deserializes the JSON body into orders. One
 * HttpClient lives as long as the object and is released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Selvaren.Configuration;
using Selvaren.Models;

namespace Selvaren.Clients
{
    /// <summary>
    /// REST-клиент сервера lis_adapter: заказы и проверка связи.
    /// </summary>
    public class ServerApiClient : IDisposable
    {
        private readonly SelvarenConfiguration _config;
        private readonly HttpClient _http;

        public ServerApiClient(SelvarenConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            // A TimeoutMs of zero or less falls back to 30 seconds, because HttpClient rejects a
            // zero or negative timeout.
            _http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(config.TimeoutMs > 0 ? config.TimeoutMs : 30000) };
        }

        /// <summary>
        /// Заказы для этого оборудования. Не-2xx: IsSuccess=false и тело ответа в Message;
        /// сбой сети: StatusCode=0.
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> GetPendingOrdersAsync()
        {
            var response = await GetAsync("api/orders");
            // A successful body that deserializes to null becomes an empty list, so callers see
            // null Data only on failure.
            return new ServerResponse<List<RequestPost>>
            {
                IsSuccess = response.IsSuccess,
                StatusCode = response.StatusCode,
                Message = response.Message,
                Data = response.IsSuccess ? Serializer.Deserialize<List<RequestPost>>(response.Data) ?? new List<RequestPost>() : null
            };
        }

        public Task<ServerResponse<string>> TestConnectionAsync() => GetAsync("api/ping");

        private async Task<ServerResponse<string>> GetAsync(string path)
        {
            var url = $"{_config.ServerBaseUrl?.TrimEnd('/')}/{path}?equipmentId={Uri.EscapeDataString(_config.EquipmentId ?? "")}";
            try
            {
                using (var response = await _http.GetAsync(url))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    var ok = response.IsSuccessStatusCode;
                    return new ServerResponse<string>
                    {
                        IsSuccess = ok,
                        StatusCode = (int)response.StatusCode,
                        Data = ok ? body : null,
                        Message = ok ? null : body
                    };
                }
            }
            catch (Exception ex)
            {
                // Connection errors, HttpClient timeouts and malformed URLs all end here with
                // StatusCode 0, which is how callers tell them apart from an HTTP error status.
                return new ServerResponse<string> { IsSuccess = false, StatusCode = 0, Message = ex.Message };
            }
        }

        public void Dispose()
        {
            _http.Dispose();
        }

        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
    }
}
