// Starts the plugin in the in-memory stand-in of iikoFront, with the settings of App.config:
// dotnet run --project example -- TABLE SECONDS NAME=PRICE...
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Resto.Front.Api.CalviTec;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.InMemory;

// Runs one order through the plugin. It builds a front with a manager, a cashier and a user
// holding the plugin's configured PIN, then loads the plugin, opens the cafe session and adds an
// order. After printing the order's bill, it waits until the order closes or the seconds run out,
// then prints the payments.
var table = int.Parse(args[0]);
var seconds = int.Parse(args[1]);
var settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/Resto.Front.Api.CalviTec.Properties.Settings");

var front = new Front(Directory.CreateTempSubdirectory("calvitec").FullName);
var manager = front.AddUser("Anna", "+7 (900) 000-00-01", "1111", "Менеджер");
var cashier = front.AddUser("Ivan", "8 (900) 000-00-02", "2222", "Кассир");
// This user's PIN is the plugin's pin setting, so AuthenticateByPin with that PIN finds this user.
front.AddUser("GarnoVan", null, settings.Settings.Get("pin").Value.ValueXml.InnerText);
front.PaymentTypes.Add(new PaymentType(Guid.NewGuid(), "GarnoVan", "GarnoVan"));

// Loaded before the session opens and the cashier logs in, because the front's Subjects pass
// events only to handlers that are already subscribed.
var plugin = front.LoadPlugin(typeof(CalviTec));
front.OpenCafeSession(manager);
front.LogIn(cashier);
// Each NAME=PRICE argument becomes a ProductItem of amount 1, with the price parsed in the
// invariant culture: Tea=120.5 gives 120.5, and ResultSum adds up such items.
var order = front.AddOrder(new FrontOrder
{
    Tables = new[] { new Table(table) },
    Waiter = cashier,
    Cashier = cashier,
    Items = args.Skip(2).Select(a => a.Split('=')).Select(a => new ProductItem(a[0], decimal.Parse(a[1], CultureInfo.InvariantCulture))).ToArray(),
});
Console.WriteLine($"Order {order.Number} ({order.Id}) on table {table}: {order.ResultSum}");
var footer = front.PrintBill(order);
Console.WriteLine(footer);
Console.WriteLine($"QR: {footer.Descendants("qrcode").First().Value}");

var end = DateTime.Now.AddSeconds(seconds);
// Polls every 500 ms. With 0 seconds the loop never runs, and the order is reported in the Bill
// status that PrintBill left.
while (order.Status != OrderStatus.Closed && DateTime.Now < end)
    Thread.Sleep(500);
Console.WriteLine($"Order {order.Number} is {order.Status}, payments: {string.Join(", ", order.PaymentItems.Select(a => $"{a.Type.Name} {a.Sum}"))}");

front.CloseCafeSession();
plugin.Dispose();
