/*
 * Loads the plugin once into an in-memory front through FrontFixture and works it as the till
 * would: orders are opened, changed, paid, returned and printed, the shift is closed, and users
 * log in. Meanwhile the loopback Service acts as the guest by making requests and paying. Settings
 * and data.json are written before the Front is built and the plugin loaded, so the plugin's start
 * sees them. All tests share the fixture, the static Settings and CalviTec.Storage, so each test
 * works on its own table numbers and removes the orders and terminals it would otherwise leave
 * behind. Most checks poll with Wait.Until because the plugin answers from its timers.
 */
using System.Collections.Specialized;
using GarnoVanServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.CalviTec;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.InMemory;
using Settings = Resto.Front.Api.CalviTec.Properties.Settings;

namespace Tests
{
    /// <summary>
    /// The plugin loaded once, with its timers, in the in-memory front, the service stand-in on
    /// loopback, a Wait entry in data.json and the cafe session open.
    /// </summary>
    public class FrontFixture : IDisposable
    {
        /// <summary>
        /// The Service starts on a free port before any setting names its Url.
        /// </summary>
        public readonly Service Service = new Service(Wait.FreePort());
        public readonly string Directory = System.IO.Directory.CreateTempSubdirectory().FullName;
        public readonly Guid Waiting = Guid.NewGuid();
        public readonly Front Front;
        public readonly User Manager, Cashier, Waiter;
        public readonly PaymentType GarnoVanType = new PaymentType(Guid.NewGuid(), "GarnoVan", "GarnoVan");
        public readonly PaymentType Cash = new PaymentType(Guid.NewGuid(), "Cash", null);
        public readonly IFrontPlugin Plugin;

        public FrontFixture()
        {
            // Each stored order check holds a pool thread for 30 seconds.
            ThreadPool.SetMinThreads(100, 100);
            Service.Start();
            Settings.Default["server_list"] = new StringCollection { Service.Url };
            // An empty server leaves the choice to the plugin, and the start test expects it to
            // pick the only entry in server_list.
            Settings.Default.server = "";
            // The bill test fills this template: uuid becomes the order Id, sum becomes 300, tid
            // becomes the waiter phone, and other, which is never set, stays empty.
            Settings.Default["bill_url"] = Service.Url + "/iiko/?uuid=${order_uuid}&sum=${result_sum}&tid=${waiter_phone}&x=${other}";
            // This pin is the same as the pin of the user added below as Service.
            Settings.Default["pin"] = "7777";
            Settings.Default["manual_return_enabled"] = false;
            // One stored entry in Wait status is written before the plugin loads so that its start
            // finds it; the start test expects it to be set back to New.
            File.WriteAllText(Path.Combine(Directory, "data.json"), JsonConvert.SerializeObject(new[] { new GarnoVanData { orderId = Waiting, order = new Order(), status = Status.Wait } }));

            Front = new Front(Directory);
            Manager = Front.AddUser("Manager", "79000000001", "1111", "Менеджер");
            Cashier = Front.AddUser("Cashier", "79000000002", "2222", "Кассир");
            // The waiter phone is kept in this formatted form, and the bill test expects it to
            // appear as 79120000003 in the filled URL.
            Waiter = Front.AddUser("Waiter", "8 (912) 000-00-03", "3333", "Официант");
            Front.AddUser("Service", null, "7777");
            Front.PaymentTypes.Add(GarnoVanType);
            Front.PaymentTypes.Add(Cash);
            // Users and payment types are added before loading so they exist when the plugin
            // starts, and the session opens afterwards.
            Plugin = Front.LoadPlugin(typeof(CalviTec));
            Front.OpenCafeSession(Manager);
        }

        public FrontOrder NewOrder(int table, User waiter = null)
        {
            // Every order holds one Soup at 300 on the given table, which is the 300 the tests
            // look for on the service.
            return Front.AddOrder(new FrontOrder { Tables = new[] { new Table(table) }, Waiter = waiter ?? Waiter, Items = new[] { new ProductItem("Soup", 300) } });
        }

        /// <summary>
        /// An order paid with the GarnoVan type, its service order paid by the guest, and its
        /// stored entry closed with the last status, as after the plugin booked the payment.
        /// </summary>
        public FrontOrder PaidOrder(int table, decimal guestPays)
        {
            var order = NewOrder(table);
            // The service order is created for the full ResultSum of 300, then Pay sets what the
            // guest actually paid, so a guestPays of 100 leaves the capture short of the order.
            var created = GarnoVan.CreateOrder(null, order.ResultSum, "", CalviTec.ConvertToOrder(order), out _);
            Service.Pay(created.id_order, guestPays, 0);
            var response = GarnoVan.GetStatus(created.id_order, out _);
            // The Closed entry with the last status is stored before PayOrder, so when the front
            // pays with the GarnoVan type the payment is already recorded.
            CalviTec.Storage.AddData(new GarnoVanData { orderId = order.Id, data = created, response = response, status = Status.Closed }, false);
            CalviTec.SetType(GarnoVanType, order.Id, order.ResultSum, order.ResultSum, order.ResultSum, Front);
            Front.PayOrder(order, true, null, null);
            return order;
        }

        public string Request(object custom_data)
        {
            // Returns the id_order of the request the Service opens with these custom fields.
            return (string)Service.Request(JObject.FromObject(custom_data))["id_order"];
        }

        public void Dispose()
        {
            Service.Dispose();
        }
    }

    [Collection("2 Plugin in the front")]
    public class PluginTests : IClassFixture<FrontFixture>
    {
        private readonly FrontFixture f;

        public PluginTests(FrontFixture fixture)
        {
            f = fixture;
        }

        [Fact]
        public void Start_puts_waiting_entries_back_registers_the_payment_system_and_picks_the_server()
        {
            Assert.Equal(Status.New, CalviTec.Storage.GetData(f.Waiting).status);
            Assert.IsType<GarnoVanPaymentProcessor>(f.Front.PaymentSystems["GarnoVan"]);
            Assert.Equal(f.Service.Url, Settings.Default.server);
        }

        [Fact]
        public void Order_sync_creates_updates_and_deletes_orders_on_a_table_with_a_request()
        {
            var first = f.NewOrder(21);
            f.Request(new { table_id = "21" });
            // The first order gets no stored entry until the request on table 21 arrives, hence
            // the wait; the second order on the same table is stored at once.
            Wait.Until(() => CalviTec.Storage.GetData(first.Id) != null);

            var second = f.NewOrder(21);
            var data = CalviTec.Storage.GetData(second.Id);
            var id = data.data.id_order;
            Assert.Equal(300, f.Service.Orders[id].amount);

            // Adding Tea at 100 to Soup at 300 sends 400 and two items.
            second.Items = second.Items.Append(new ProductItem("Tea", 100)).ToList();
            f.Front.ChangeOrder(second);
            Assert.Equal(400, f.Service.Orders[id].amount);
            Assert.Equal(2, f.Service.Orders[id].order["items"].Count());

            // An update the service does not answer keeps the stored id_order, and the next change is sent.
            Settings.Default.server = $"http://127.0.0.1:{Wait.FreePort()}";
            // server_list still holds only the Service Url, so after this failed update the test
            // expects the repeated ChangeOrder to reach the Service with 450, which is 300 + 100 +
            // 50.
            second.Items = second.Items.Append(new ProductItem("Bread", 50)).ToList();
            f.Front.ChangeOrder(second);
            Assert.Equal(id, data.data.id_order);
            f.Front.ChangeOrder(second);
            Assert.Equal(450, f.Service.Orders[id].amount);

            f.Front.DeleteOrder(second);
            Assert.False(f.Service.Orders.ContainsKey(id));
            Assert.Equal(Status.Canceled, data.status);

            // A banquet with a reserve on the same table is expected to get no stored entry.
            var banquet = f.Front.AddOrder(new FrontOrder { Tables = new[] { new Table(21) }, IsBanquetOrder = true, Reserve = new Reserve(ReserveStatus.New) });
            Assert.Null(CalviTec.Storage.GetData(banquet.Id));

            var firstId = CalviTec.Storage.GetData(first.Id).data.id_order;
            // Paying the first order in Cash is expected to remove its service order, which is why
            // the test waits.
            CalviTec.SetType(f.Cash, first.Id, 300, 300, 300, f.Front);
            f.Front.PayOrder(first, false, null, null);
            Wait.Until(() => !f.Service.Orders.ContainsKey(firstId));
        }

        [Fact]
        public void Service_requests_are_answered_by_waiter_phone_table_and_order_uuid_and_the_rest_deleted()
        {
            var waiter = f.Front.AddUser("Second waiter", "79000000031", "3131");
            var byPhone = f.NewOrder(31, waiter);
            var byTable = f.NewOrder(32);
            var byUuid = f.NewOrder(33);
            var requests = new Dictionary<FrontOrder, string>
            {
                [byPhone] = f.Request(new { waiter_phone = waiter.CellPhone }),
                [byTable] = f.Request(new { table_id = "32" }),
                [byUuid] = f.Request(new { order_uuid = byUuid.Id }),
            };
            // A request on table 39, where no order is open, is expected to be deleted.
            var unmatched = f.Request(new { table_id = "39" });

            Wait.Until(() => requests.All(a => CalviTec.Storage.GetData(a.Key.Id)?.data.id_order == a.Value && f.Service.Orders[a.Value].amount == 300)
                && !f.Service.Orders.ContainsKey(unmatched));
            // The match by waiter phone sets waiter on the stored entry.
            Assert.True(CalviTec.Storage.GetData(byPhone.Id).waiter);
        }

        [Fact]
        public void Payment_books_the_main_part_and_a_payment_short_of_the_order_leaves_a_warning()
        {
            // With bill_order_before_payment set, the paid order is expected to get a print time
            // on its item and the short one to stay in Bill status.
            Settings.Default["bill_order_before_payment"] = true;
            var paid = f.NewOrder(41);
            var shortPaid = f.NewOrder(42);
            var tipsFirst = f.NewOrder(43);
            var paidRequest = f.Request(new { order_uuid = paid.Id });
            var shortRequest = f.Request(new { order_uuid = shortPaid.Id });
            var tipsRequest = f.Request(new { order_uuid = tipsFirst.Id });
            Wait.Until(() => new[] { paidRequest, shortRequest, tipsRequest }.All(a => f.Service.Orders[a].amount > 0));

            // On 300 orders: null pays the whole 300 plus 50 tips and 300 is booked, while paying
            // 100 of 300 leaves a warning and keeps the entry New.
            f.Service.Pay(paidRequest, null, 50);
            f.Service.Pay(shortRequest, 100, 0);
            // Tips alone leave the split without a main part: nothing is booked until the order is paid.
            f.Service.Pay(tipsRequest, 0, 50);
            // This wait makes sure the tips-only capture of 50 has been seen before the order is
            // paid in full.
            Wait.Until(() => CalviTec.Storage.GetData(tipsFirst.Id)?.response?.amount_captured_parent == 50);
            f.Service.Pay(tipsRequest, null, 0);
            Wait.Until(() => CalviTec.Storage.GetData(paid.Id)?.status == Status.Closed && CalviTec.Storage.GetData(tipsFirst.Id)?.status == Status.Closed
                && f.Front.Warnings.Any(a => a.StartsWith($"Заказ {shortPaid.Number}:")) && CalviTec.Storage.GetData(shortPaid.Id)?.status == Status.New);
            Assert.DoesNotContain(f.Front.Warnings, a => a.StartsWith($"Заказ {tipsFirst.Number}:"));

            Assert.Equal(OrderStatus.Closed, paid.Status);
            Assert.Equal(300, paid.PaymentItems.Single().Sum);
            Assert.NotNull(((RootItem)paid.Items[0]).PrintTime);
            Assert.Equal(OrderStatus.Bill, shortPaid.Status);
            // The unpaid order is deleted so it does not stay open in the shared front.
            f.Front.DeleteOrder(shortPaid);
        }

        [Fact]
        public void Bill_footer_holds_the_stored_payment_page_or_the_filled_bill_url()
        {
            // With always_gen_url off, the footer is expected to use the stored payment page.
            Settings.Default["always_gen_url"] = false;
            var stored = f.NewOrder(51);
            var order = CalviTec.ConvertToOrder(stored);
            var created = GarnoVan.CreateOrder(null, stored.ResultSum, "", order, out _);
            CalviTec.Storage.AddData(new GarnoVanData { orderId = stored.Id, order = order, data = created }, false);
            var footer = f.Front.PrintBill(stored);
            Assert.Equal("Оплата заказа и чаевые", footer.Element("f0").Value);
            Assert.Equal(created.payment_page_url, footer.Descendants("qrcode").Single().Value);
            Assert.StartsWith("\r\nGarnoVan", footer.Elements("f0").Last().Value);

            var plain = f.NewOrder(52);
            footer = f.Front.PrintBill(plain);
            Assert.Equal($"{f.Service.Url}/iiko/?uuid={plain.Id}&sum=300&tid=79120000003&x=", footer.Descendants("qrcode").Single().Value);
        }

        [Fact]
        public void Payment_system_refuses_manual_adding_and_refunds_returns_on_the_service()
        {
            var order = f.NewOrder(61);
            // Adding a payment of the GarnoVan type by hand throws and adds no payment item.
            Assert.Throws<PaymentActionFailedException>(() => f.Front.AddPaymentByHand(order, f.GarnoVanType, f.Cashier));
            Assert.Empty(order.PaymentItems);

            // A fully paid 300 is returned, so the entry becomes Canceled and the capture goes
            // back to 0.
            var returned = f.PaidOrder(62, 300);
            f.Front.ReturnPayment(returned, false, false);
            var data = CalviTec.Storage.GetData(returned.Id);
            Assert.Equal(Status.Canceled, data.status);
            Assert.Equal(0, f.Service.Orders[data.data.id_order].captured);

            var refused = f.PaidOrder(63, 100);
            // The guest paid 100, so refunding the 300 payment is refused with the service's
            // message, and both the Closed entry and the payment item stay.
            var ex = Assert.Throws<PaymentActionFailedException>(() => f.Front.ReturnPayment(refused, true, true));
            Assert.Equal("Refund 300 is more than the captured 100", ex.Message);
            Assert.Equal(Status.Closed, CalviTec.Storage.GetData(refused.Id).status);
            Assert.Single(refused.PaymentItems);
        }

        [Fact]
        public void Shift_opening_and_closing_are_reported_and_closing_clears_the_storage()
        {
            var order = f.PaidOrder(71, 300);
            var unstored = f.NewOrder(72);
            // This order is paid with the GarnoVan type but never stored, so the closing report
            // lists it with a null status.
            CalviTec.SetType(f.GarnoVanType, unstored.Id, 300, 300, 300, f.Front);
            f.Front.PayOrder(unstored, true, null, null);
            f.Front.CloseCafeSession();
            var closing = f.Service.Sessions.Last();
            Assert.Equal("/session/close", (string)closing["session"]);
            var reported = closing["orders"].Single(a => (string)a["order"]["order_uuid"] == order.Id.ToString());
            Assert.Equal(300, (decimal)reported["status"]["amount_captured_parent"]);
            Assert.Equal(JTokenType.Null, closing["orders"].Single(a => (string)a["order"]["order_uuid"] == unstored.Id.ToString())["status"].Type);
            Assert.Empty(CalviTec.Storage.GetAllData());

            // The session is reopened so later tests run in an open shift.
            f.Front.OpenCafeSession(f.Manager);
            Assert.Equal("/session/open", (string)f.Service.Sessions.Last()["session"]);
        }

        [Fact]
        public void Staff_manager_then_a_cashier_role_login_become_the_user_signed_in_as()
        {
            f.Front.OpenCafeSession(f.Manager);
            Assert.Equal(f.Manager.Id, Settings.Default.user_id);
            // A waiter login leaves user_id on the manager, while a cashier login replaces it.
            f.Front.LogIn(f.Waiter);
            Assert.Equal(f.Manager.Id, Settings.Default.user_id);
            f.Front.LogIn(f.Cashier);
            Assert.Equal(f.Cashier.Id, Settings.Default.user_id);
            Assert.Same(f.Cashier, ((Credentials)f.Front.AuthenticateByUser()).User);
        }

        [Fact]
        public void Terminal_sync_sends_the_newest_entry_to_the_Sync_operation_of_the_other_terminals()
        {
            var other = new Terminal(Guid.NewGuid(), "Bar");
            f.Front.Terminals.Add(other);
            var sent = new GarnoVanData { orderId = Guid.NewGuid(), status = Status.Closed };
            // AddData without false goes through terminal sync, and the wait ends when the stored
            // object has been replaced by another instance that still has Closed.
            CalviTec.Storage.AddData(sent);
            Wait.Until(() => CalviTec.Storage.GetData(sent.orderId) != sent);
            Assert.Equal(Status.Closed, CalviTec.Storage.GetData(sent.orderId).status);
            // The extra terminal is removed so the shared front is left with none.
            f.Front.Terminals.Remove(other);
        }

        [Fact]
        public void Dispose_saves_the_storage_and_ends_the_subscriptions()
        {
            var kept = new GarnoVanData { orderId = Guid.NewGuid() };
            CalviTec.Storage.AddData(kept, false);
            f.Plugin.Dispose();
            // An entry added with false is still written to data.json when the plugin is disposed.
            Assert.Contains(kept.orderId.ToString(), File.ReadAllText(Path.Combine(f.Directory, "data.json")));
            Assert.Empty(f.Front.PaymentSystems);
            // Once the plugin is disposed, printing a bill gives no footer.
            Assert.Null(f.Front.PrintBill(f.NewOrder(111)));
        }
    }
}
