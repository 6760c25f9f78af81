// Stands in for the GarnoVan payment service: keeps orders in memory on 127.0.0.1 and answers the
// plugin's calls, and the guests' requests and payments, as the plugin's client expects them.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarnoVanServer
{
    public class ServiceOrder
    {
        public string id_order { get; set; }
        public decimal amount { get; set; }
        public string description { get; set; }
        public JToken order { get; set; }
        public Dictionary<string, object> custom_data { get; set; } = new Dictionary<string, object>();
        public decimal captured { get; set; }
        public decimal tips { get; set; }
    }

    public class Service : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public Service(int port)
        {
            Url = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(Url + "/");
        }

        public string Url { get; }
        public ConcurrentDictionary<string, ServiceOrder> Orders { get; } = new ConcurrentDictionary<string, ServiceOrder>();
        public ConcurrentQueue<JObject> Sessions { get; } = new ConcurrentQueue<JObject>();

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// A guest asks to pay at a table, by a waiter's phone or for an order uuid: a request with
        /// that custom_data and amount 0 until the plugin creates the order under its id_order.
        /// </summary>
        public JObject Request(JObject custom_data)
        {
            lock (Orders)
            {
                var order = new ServiceOrder { id_order = Guid.NewGuid().ToString(), custom_data = custom_data.ToObject<Dictionary<string, object>>() };
                Orders[order.id_order] = order;
                Console.WriteLine($"Request {order.id_order}: {custom_data.ToString(Formatting.None)}");
                return Reply(0, "OK", new { order.id_order, payment_page_url = PageOf(order) });
            }
        }

        /// <summary>
        /// A guest pays an order: the amount, by default what is left of it, and the tips. The
        /// status splits what was captured into the parts that got money.
        /// </summary>
        public JObject Pay(string id_order, decimal? amount, decimal tips)
        {
            lock (Orders)
            {
                if (!Orders.TryGetValue(id_order ?? "", out var order))
                    return Reply(1, "Order not found");
                if (order.amount == 0)
                    return Reply(3, "The order has no amount yet");
                order.captured += amount ?? order.amount - order.captured;
                order.tips += tips;
                Console.WriteLine($"Paid {order.id_order}: {order.captured} of {order.amount}, tips {order.tips}");
                return Status(order);
            }
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var body = request.HasEntityBody ? new StreamReader(request.InputStream).ReadToEnd() : "{}";
            JObject reply;
            try
            {
                lock (Orders) reply = Answer(request.HttpMethod, request.Url.AbsolutePath, request.QueryString, JObject.Parse(body));
            }
            catch (Exception ex)
            {
                reply = Reply(500, ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(reply.ToString());
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private JObject Answer(string method, string path, NameValueCollection query, JObject body)
        {
            var id_order = (string)body["id_order"] ?? query["id_order"];
            var order = Orders.GetValueOrDefault(id_order ?? "");
            switch (path)
            {
                case "/session/open":
                case "/session/close":
                    body["session"] = path;
                    body.Remove("secret_key");
                    Sessions.Enqueue(body);
                    Console.WriteLine($"Session {body.ToString(Formatting.None)}");
                    return Reply(0, "OK");
                case "/order/create":
                    if (order == null)
                        Orders[id_order ??= Guid.NewGuid().ToString()] = order = new ServiceOrder { id_order = id_order };
                    order.amount = (decimal)body["amount"];
                    order.description = (string)body["description"];
                    order.order = body["order"];
                    Console.WriteLine($"Order {id_order}: {order.amount} {order.description} {PageOf(order)}");
                    return Reply(0, "OK", new { id_order, payment_page_url = PageOf(order) });
                case "/order/list":
                    return Reply(0, "OK", new
                    {
                        order_list = Orders.Values.Where(a => a.amount == 0 || a.captured < a.amount)
                            .Select(a => new { state = "open", a.custom_data, a.id_order, a.amount })
                    });
                case "/iiko/":
                    return Request(JObject.FromObject(new { order_uuid = query["uuid"] }));
                case "/guest/request":
                    return Request(body);
            }

            if (order == null)
                return Reply(1, "Order not found");
            switch (path)
            {
                case "/order/status":
                    return Status(order);
                case "/order/delete":
                    Orders.TryRemove(order.id_order, out _);
                    Console.WriteLine($"Deleted {order.id_order}");
                    return Reply(0, "OK");
                case "/order/refund":
                    var amount = (decimal)body["amount"];
                    if (amount > order.captured)
                        return Reply(2, $"Refund {amount} is more than the captured {order.captured}");
                    order.captured -= amount;
                    Console.WriteLine($"Refunded {order.id_order}: {amount}");
                    return Reply(0, "OK");
                case "/pay":
                    return method == "POST" ? Pay(order.id_order, (decimal?)body["amount"], (decimal?)body["tips"] ?? 0) : Reply(0, "OK", order);
            }
            return Reply(404, $"No route {path}");
        }

        private string PageOf(ServiceOrder order)
        {
            return $"{Url}/pay?id_order={order.id_order}";
        }

        private static JObject Status(ServiceOrder order)
        {
            return Reply(0, "OK", new
            {
                order.id_order,
                amount_captured_parent = order.captured + order.tips,
                split = new[] { new { type_dst = "main", amount = order.captured }, new { type_dst = "tips", amount = order.tips } }.Where(a => a.amount > 0),
            });
        }

        private static JObject Reply(int code, string description, object data = null)
        {
            var reply = JObject.FromObject(data ?? new { });
            reply["response_code"] = code;
            reply["response_desc"] = description;
            return reply;
        }
    }
}
