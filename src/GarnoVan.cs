using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.CalviTec
{
    /// <summary>
    /// Client of the GarnoVan service: every call posts JSON with client_id and secret_key to the
    /// current server. A server that does not answer moves the plugin to the next one.
    /// </summary>
    internal static class GarnoVan
    {
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger(nameof(GarnoVan));
        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public static void OpenSession()
        {
            Post<StatusResponse>("/session/open", new { }, out _);
        }

        public static void CloseSession(List<CloseSessionData> list)
        {
            Post<StatusResponse>("/session/close", new { orders = list }, out _);
        }

        public static OrderListResponse GetOrders(out string error)
        {
            return Post<OrderListResponse>("/order/list", new { }, out error);
        }

        /// <summary>
        /// A null id_order lets the service assign one; a known id_order updates that order.
        /// </summary>
        public static CreateOrderResponse CreateOrder(string id_order, decimal amount, string description, Order order, out string error)
        {
            return Post<CreateOrderResponse>("/order/create", new { id_order, amount, description, order }, out error);
        }

        public static StatusResponse GetStatus(string id_order, out string error)
        {
            return Post<StatusResponse>("/order/status", new { id_order }, out error);
        }

        public static StatusResponse DeleteOrder(string id_order, out string error)
        {
            return Post<StatusResponse>("/order/delete", new { id_order }, out error);
        }

        /// <summary>
        /// Refunds the service order that the stored entry of the front order holds.
        /// </summary>
        public static StatusResponse RefundOrder(Guid orderId, decimal sum, out string error)
        {
            var id_order = CalviTec.Storage.GetData(orderId)?.data?.id_order;
            return Post<StatusResponse>("/order/refund", new { id_order, amount = sum }, out error);
        }

        /// <summary>
        /// Gives null with the message in error when the server does not answer; a reply whose
        /// response_code is not 0 is returned with its response_desc in error.
        /// </summary>
        private static T Post<T>(string path, object body, out string error, [CallerMemberName] string caller = "") where T : class
        {
            error = null;
            var url = Properties.Settings.Default.server + path;
            var request = JObject.FromObject(body);
            _logger.Info($"POST {url} {request.ToString(Formatting.None)}", caller);
            request["client_id"] = Properties.Settings.Default.client_id;
            request["secret_key"] = Properties.Settings.Default.secret_key;

            JObject reply;
            try
            {
                using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(Properties.Settings.Default.timeout)))
                using (var content = new StringContent(request.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                {
                    var response = client.PostAsync(url, content, cancel.Token).GetAwaiter().GetResult();
                    response.EnsureSuccessStatusCode();
                    reply = JObject.Parse(response.Content.ReadAsStringAsync(cancel.Token).GetAwaiter().GetResult());
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                _logger.Error($"Server {url} failed", ex, caller);
                CalviTec.NextServer();
                return null;
            }

            _logger.Info($"Reply {reply.ToString(Formatting.None)}", caller);
            if (reply.Value<int>("response_code") != 0)
            {
                error = reply.Value<string>("response_desc");
            }

            return reply.ToObject<T>();
        }
    }

    /// <summary>
    /// The service's replies; property names match the wire field names and must not be renamed.
    /// </summary>
    [Serializable]
    public class StatusResponse
    {
        public int response_code { get; set; }

        public string response_desc { get; set; }

        public decimal amount_captured_parent { get; set; }

        public List<SplitItem> split { get; set; }
    }

    [Serializable]
    public class SplitItem
    {
        public string type_dst { get; set; }

        public decimal amount { get; set; }
    }

    [Serializable]
    public class CreateOrderResponse
    {
        public string id_order { get; set; }

        public string payment_page_url { get; set; }
    }
}
