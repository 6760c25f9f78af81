/*
 * Runs the static GarnoVan client calls against a Service started on a free loopback port for each
 * test, with fresh storage and settings that point at that Service. Each test drives the client,
 * moves money on the service through Pay, and then checks either the service's orders or the
 * client's answers and settings.
 */
using System.Collections.Specialized;
using GarnoVanServer;
using Resto.Front.Api.CalviTec;
using Resto.Front.Api.InMemory;
using Settings = Resto.Front.Api.CalviTec.Properties.Settings;

namespace Tests
{
    /// <summary>
    /// The GarnoVan client against the service stand-in on loopback, before any plugin is loaded.
    /// </summary>
    [Collection("1 GarnoVan client")]
    public class GarnoVanTests : IDisposable
    {
        /// <summary>
        /// xUnit builds this class once per test, so every test gets its own Service on a new free
        /// port, and Dispose stops it.
        /// </summary>
        private readonly Service service = new Service(Wait.FreePort());

        public GarnoVanTests()
        {
            service.Start();
            new Front(Directory.CreateTempSubdirectory().FullName);
            CalviTec.Storage = new ListStorage<GarnoVanData>("data.json");
            // Both server_list and server name this test's Service, so every test starts from a
            // live server; the failover test overrides both.
            Settings.Default["server_list"] = new StringCollection { service.Url };
            Settings.Default.server = service.Url;
        }

        public void Dispose()
        {
            service.Dispose();
        }

        [Fact]
        public void A_created_order_is_updated_and_paid_with_tips_and_its_status_splits_the_tips_off()
        {
            // A null id creates a new order, and the payment page the test expects is the service
            // URL followed by the new id_order.
            var created = GarnoVan.CreateOrder(null, 500, "Order 1", new Order(), out var error);
            Assert.Null(error);
            Assert.Equal($"{service.Url}/pay?id_order={created.id_order}", created.payment_page_url);

            // Passing an existing id_order updates that order in place, so its amount goes from
            // 500 to 650.
            GarnoVan.CreateOrder(created.id_order, 650, "Order 1", new Order { order_number = "1" }, out error);
            Assert.Null(error);
            Assert.Equal(650, service.Orders[created.id_order].amount);
            Assert.Equal("1", (string)service.Orders[created.id_order].order["order_number"]);

            // With null as the paid sum, the asserts expect the whole 650 plus 50 in tips, so 700
            // is captured while the main split keeps 650.
            service.Pay(created.id_order, null, 50);
            var status = GarnoVan.GetStatus(created.id_order, out error);
            Assert.Null(error);
            Assert.Equal(700, status.amount_captured_parent);
            Assert.Equal(650, status.split.Single(a => a.type_dst == "main").amount);
        }

        [Fact]
        public void A_refund_past_the_captured_sum_is_refused_and_a_deleted_order_is_unknown()
        {
            var orderId = Guid.NewGuid();
            var created = GarnoVan.CreateOrder(null, 300, "Order 2", new Order(), out _);
            // RefundOrder looks orders up by the front order Guid, so the created service order is
            // first stored under that Guid.
            CalviTec.Storage.AddData(new GarnoVanData { orderId = orderId, data = created }, false);
            service.Pay(created.id_order, 200, 0);

            // A refund of 250 is more than the 200 captured, so it is refused, its response_desc
            // comes back as the error, and the capture stays at 200.
            var refund = GarnoVan.RefundOrder(orderId, 250, out var error);
            Assert.NotEqual(0, refund.response_code);
            Assert.Equal(refund.response_desc, error);
            Assert.Equal(200, service.Orders[created.id_order].captured);

            GarnoVan.RefundOrder(orderId, 200, out error);
            Assert.Null(error);
            Assert.Equal(0, service.Orders[created.id_order].captured);

            GarnoVan.DeleteOrder(created.id_order, out error);
            Assert.Null(error);
            Assert.NotEqual(0, GarnoVan.GetStatus(created.id_order, out error).response_code);
            Assert.Equal("Order not found", error);
        }

        [Fact]
        public void A_server_that_does_not_answer_moves_the_client_to_the_next_one()
        {
            var dead = $"http://127.0.0.1:{Wait.FreePort()}";
            Settings.Default["server_list"] = new StringCollection { dead, service.Url };
            Settings.Default.server = dead;
            Settings.Default.server_index = 0;

            // The failing call returns null with an error, but by then it has already moved server
            // and server_index to the next entry in the list.
            Assert.Null(GarnoVan.GetOrders(out var error));
            Assert.NotNull(error);
            Assert.Equal(service.Url, Settings.Default.server);
            Assert.Equal(1, Settings.Default.server_index);

            var request = service.Request(new Newtonsoft.Json.Linq.JObject { ["table_id"] = "5" });
            var list = GarnoVan.GetOrders(out error);
            Assert.Null(error);
            Assert.Equal("5", list.order_list.Single(a => a.id_order == (string)request["id_order"]).custom_data["table_id"]);
        }
    }
}
