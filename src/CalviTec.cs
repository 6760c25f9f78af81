/*
 * Bridges the point-of-sale front and an external payment service, keeping one persisted
 * GarnoVanData entry per order in the static Storage list. Order-change notifications create,
 * update or delete the remote order, and bill cheque printing puts a payment QR code on the
 * receipt. state_callback polls the remote status of entries in New every 10 seconds, and when
 * money has been captured it adds an external payment and pays the order. order_list_callback
 * fetches the remote order list and binds zero-amount remote entries to POS orders, matching by
 * waiter phone, then table, then order uuid. Entries move from New to Wait to Payment to Closed,
 * or through Return to Canceled. Closing the cafe session reports the paid orders and clears
 * Storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Xml.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Newtonsoft.Json;
using Resto.Front.Api.CalviTec.Helpers;

namespace Resto.Front.Api.CalviTec
{
	[PluginLicenseModuleId(21065818)]
	public class CalviTec : IFrontPlugin, IDisposable, IObserver<EntityChangedEventArgs<IOrder>>
	{
		private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("CalviTec");
		/// <summary>
		/// Name handed to GetActivePaymentTypes in PaymentType to find the payment type this plugin
		/// books payments under.
		/// </summary>
		internal static readonly string PluginName = "GarnoVan";
		/// <summary>
		/// Stack enumeration is last-in first-out, so Dispose releases the subscriptions in reverse
		/// order of registration.
		/// </summary>
		private readonly Stack<IDisposable> subscriptions;
		private GarnoVanPaymentProcessor paymentProcessor;
		/// <summary>
		/// Queried anew on every read, so it follows changes to active payment types; it is null
		/// when no active type matches.
		/// </summary>
		public IPaymentType PaymentType
		{
			get
			{
				return PluginContext.Operations.GetActivePaymentTypes(PluginName).FirstOrDefault();
			}
		}
		/// <summary>
		/// Static and shared by every handler, timer task and the Sync operation. Each construction
		/// replaces it with a list loaded from data.json.
		/// </summary>
		public static ListStorage<GarnoVanData> Storage { get; set; }

		/// <summary>
		/// Moves to the next entry of server_list and wraps around. With three servers and
		/// server_index 2, the index becomes 3, is reset to 0, and server becomes the first entry.
		/// The choice is saved to user settings.
		/// </summary>
		public static void NextServer()
		{
			_logger.Info("Change server", "NextServer");

			Properties.Settings.Default.server_index++;
			if (Properties.Settings.Default.server_index >= Properties.Settings.Default.server_list.Count)
			{
				Properties.Settings.Default.server_index = 0;
			}

			Properties.Settings.Default.server = Properties.Settings.Default.server_list[Properties.Settings.Default.server_index];
			_logger.Info($"New server: {Properties.Settings.Default.server}", "NextServer");
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Both timers stay null when check_orders is off, which is why Dispose uses
		/// null-conditional calls.
		/// </summary>
		private Timer stateTimer;
		private Timer orderListTimer;
		/// <summary>
		/// Its token is passed to each status-check task that state_callback queues.
		/// </summary>
		private readonly CancellationTokenSource source = new CancellationTokenSource();

		/// <summary>
		/// Storage is created before any subscription or timer because every handler reads it as
		/// soon as it is registered.
		/// </summary>
		public CalviTec()
		{
			LogSettings();

			paymentProcessor = new GarnoVanPaymentProcessor();
			Storage = new ListStorage<GarnoVanData>("data.json");

			// Ставим в очередь заново заказы которые что то делали когда плагин вырубили
			foreach (var data in Storage.GetAllData().Where(a => a.status == Status.Wait))
			{
				// Wait marks an entry whose check task was running. Setting it back to New lets
				// state_callback pick it up again. The change is only in memory until the next
				// Save.
				data.status = Status.New;
			}

			subscriptions = new Stack<IDisposable>();
			subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor, true));
			subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
			subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));
			// Entries that ListStorage.Sync sends from the other terminals become the newest entry of
			// their order here, without being synced back.
			subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("Sync", json =>
			{
				// A JSON body that does not parse throws here, and nothing is stored or saved.
				Storage.AddData(JsonConvert.DeserializeObject<GarnoVanData>(json), false);
				Storage.Save();
				return null;
			}));
			// Keeps user_id at the responsible manager of the cafe session. A session without a
			// manager leaves the stored id unchanged.
			subscriptions.Push(PluginContext.Notifications.CafeSessionChanged.Subscribe(a => {
				var user = a.Entity.ResponsibleManager;
				_logger.Info($"UserSessionChanged id: {user?.Id}", ".ctor");

				if (user != null)
				{
					Properties.Settings.Default.user_id = user.Id;
					Properties.Settings.Default.Save();
				}
			}));

			// With no server saved, the first entry of server_list is used. This requires
			// server_list to hold at least one entry. The choice is not saved here.
			if (string.IsNullOrEmpty(Properties.Settings.Default.server))
			{
				Properties.Settings.Default.server_index = 0;
				Properties.Settings.Default.server = Properties.Settings.Default.server_list[Properties.Settings.Default.server_index];
			}

			// Status polling starts at once, after the field holds the timer, and repeats every 10
			// seconds. state_callback stretches the period while it runs.
			if (Properties.Settings.Default.check_orders)
				(stateTimer = new Timer(state_callback)).Change(TimeSpan.FromSeconds(0), TimeSpan.FromSeconds(10));

			// Проверяем сессии
			subscriptions.Push(PluginContext.Notifications.UserSessionChanged.Subscribe(ctx =>
			{
				// Each open session whose user has a role named cashier_role overwrites user_id.
				// When several such users are in one notification, the last one wins.
				foreach (var user in ctx)
				{
					_logger.Info($"User {user.Name} session is {user.IsSessionOpen}", ".ctor");
					if (user.IsSessionOpen)
					{
						if (user.GetUserRoles().Any(x => x.Name == Properties.Settings.Default.cashier_role))
						{
							_logger.Info("Current user is cashier", ".ctor");
							Properties.Settings.Default.user_id = user.Id;
							Properties.Settings.Default.Save();
						}
					}
				}
			}));

			// Можно открывать сессию не дожидаясь результата так как это последнее действие при открытии или закрытии кассы
			subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(ctx =>
			{
				GarnoVan.OpenSession();
			}));

			subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(ctx =>
			{
				// Collects closed orders that carry a payment of the plugin's type and pairs each
				// with the last status response stored for it.
				var list = PluginContext.Operations.GetOrders(false, false).Where(a => a.Status == OrderStatus.Closed).ToList()
						.Where(a => a.Payments.Any(x => x.Type.Id == PaymentType.Id)).ToList()
						.Select(a => {
							// An order without a storage entry is reported without a status.
							var data = Storage.GetData(a.Id);
							return new CloseSessionData()
							{
								status = data?.response,
								order = ConvertToOrder(a),
							};
						}).ToList();
						
				// CloseSession runs before RemoveAllData so that the stored statuses are still
				// there to report.
				GarnoVan.CloseSession(list);

				// Очищаем хранилище после закрытия.
				Storage.RemoveAllData();
			}));

			if (Properties.Settings.Default.check_orders) {
				// Unlike the status timer, the order-list timer first fires after 10 seconds
				// rather than at once.
				orderListTimer = new Timer(order_list_callback, null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
			}
		}

		/// <summary>
		/// Wrapped in try so that a settings value that fails to read cannot stop the constructor.
		/// Secret key and pin are logged only as set or empty.
		/// </summary>
		private void LogSettings()
		{
			try
			{
				_logger.Info($"Current settings: client_id: {Properties.Settings.Default.client_id}, " +
					$"secret_key: {MaskSecret(Properties.Settings.Default.secret_key)}, " +
					$"pin: {MaskSecret(Properties.Settings.Default.pin)}, " +
					$"server: {Properties.Settings.Default.server}, " +
					$"server_list: {(Properties.Settings.Default.server_list == null ? "<empty>" : string.Join(", ", Properties.Settings.Default.server_list.Cast<string>()))}, " +
					$"{nameof(Properties.Settings.Default.server_index)}: {Properties.Settings.Default.server_index}, " +
					$"{nameof(Properties.Settings.Default.timeout)}: {Properties.Settings.Default.timeout}, " +
					$"{nameof(Properties.Settings.Default.always_gen_url)}: {Properties.Settings.Default.always_gen_url}, " +
					$"qr_size: {Properties.Settings.Default.qr_size}, " +
					$"before_qr_size: {Properties.Settings.Default.before_qr_size}, " +
					$"after_qr_size: {Properties.Settings.Default.after_qr_size}, " +
					$"before_qr_text: {Properties.Settings.Default.before_qr_text}, " +
					$"after_qr_text: {Properties.Settings.Default.after_qr_text}, " +
					$"{nameof(Properties.Settings.Default.check_orders)}: {Properties.Settings.Default.check_orders}, " +
					$"{nameof(Properties.Settings.Default.manual_return_enabled)}: {Properties.Settings.Default.manual_return_enabled}, " +
					$"{nameof(Properties.Settings.Default.bill_order_before_payment)}: {Properties.Settings.Default.bill_order_before_payment}, " +
					$"{nameof(Properties.Settings.Default.user_id)}: {Properties.Settings.Default.user_id}, " +
					$"{nameof(Properties.Settings.Default.client_guid)}: {Properties.Settings.Default.client_guid}, " +
					$"bill_url: {Properties.Settings.Default.bill_url}, " +
					$"period: {Properties.Settings.Default.period}, " +
					$"cashier_role: {Properties.Settings.Default.cashier_role}", "LogSettings");
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to log current settings", ex, "LogSettings");
			}
		}

		/// <summary>
		/// Shows only whether a value is present, never the value itself.
		/// </summary>
		private static string MaskSecret(string value)
		{
			return !string.IsNullOrEmpty(value) ? "<set>" : "<empty>";
		}

		/// <summary>
		/// Fetches the remote order list and turns each zero-amount remote entry into real remote
		/// orders for the matching POS orders, storing one GarnoVanData per created order.
		/// </summary>
		private void order_list_callback(object state)
		{
			
			string error;
			try
			{
				// Pushing the timer to one hour stops it from firing again while this run works.
				// The finally block brings it back to 10 seconds.
				orderListTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));
				var list = GarnoVan.GetOrders(out error);
				// On a fetch error the run ends here, and the finally block still restores the
				// timer.
				if (!string.IsNullOrEmpty(error)) return;

				// Only remote entries with an amount of zero are handled. Each one is matched by
				// waiter_phone first, then table_id, then order_uuid, and the first key present
				// decides the branch.
				foreach (var order in list.order_list.Where(a => a.amount == decimal.Zero).ToList())
				{
					// A missing key yields the default pair, whose null Value gives a null string,
					// so that branch is skipped.
					var table_id = order.custom_data.FirstOrDefault(a => a.Key == "table_id").Value?.ToString();
					var waiter_phone = order.custom_data.FirstOrDefault(a => a.Key == "waiter_phone").Value?.ToString();
					var order_uuid = order.custom_data.FirstOrDefault(a => a.Key == "order_uuid").Value?.ToString();

					if (!string.IsNullOrEmpty(waiter_phone))
					{
						_logger.Info($"CreateOrders on table {table_id}", "order_list_callback");

						// Candidates are open or billed orders whose waiter's CellPhone equals
						// waiter_phone as received. GetPhone is not applied to this comparison.
						var orders = PluginContext.Operations.GetOrders(false, false)
							.Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).ToList()
							.Where(a => a.Waiter?.CellPhone == waiter_phone).ToList();

						var first_order = orders.FirstOrDefault();
						if (first_order == null)
						{
							// No matching POS order: the remote entry is deleted, and returning
							// ends the whole run. Any later remote entries in this list wait for
							// the next tick.
							GarnoVan.DeleteOrder(order.id_order, out error);
							return;
						}

						// One lock per branch serializes Storage.AddData between the first-order
						// task and the parallel loop below.
						var lock_obj = new object();
						// The first order reuses the remote id_order, so the remote entry is bound
						// to it, and it alone is flagged waiter. OnNext uses that flag to register
						// later orders of the same waiter.
						Task.Run(() =>
						{
							var item = ConvertToOrder(first_order);
							var response = GarnoVan.CreateOrder(order.id_order, first_order.ResultSum, $"Оплата заказа №{first_order.Number}", item, out string error);
							if (string.IsNullOrEmpty(error) && response != null)
							{
								lock (lock_obj)
								{
									Storage.AddData(new GarnoVanData()
									{
										data = response,
										status = Status.New,
										orderId = first_order.Id,
										order = item,
										waiter = true,
									}, true);
								}
							}
						});

						// The remaining orders each get a new remote order with a fresh GUID id.
						// Parallel.ForEach blocks until they finish, while the task above may
						// still be running.
						Parallel.ForEach(orders.Skip(1), iiko_order =>
						{
							var item = ConvertToOrder(iiko_order);
							var response = GarnoVan.CreateOrder(Guid.NewGuid().ToString(), iiko_order.ResultSum, $"Оплата заказа №{iiko_order.Number}", item, out string error);
							if (string.IsNullOrEmpty(error) && response != null)
							{
								lock (lock_obj)
								{
									Storage.AddData(new GarnoVanData()
									{
										data = response,
										status = Status.New,
										orderId = iiko_order.Id,
										order = item,
									}, true);
								}
							}
						});
					}
					else if (!string.IsNullOrEmpty(table_id))
					{
						_logger.Info($"CreateOrders on table {table_id}", "order_list_callback");

						var orders = PluginContext.Operations.GetOrders(false, false)
							.Where(a => a.Status == OrderStatus.New || a.Status == OrderStatus.Bill).ToList()
							.Where(a => a.Tables.Any(x => x.Number.ToString() == table_id)).ToList();

						var first_order = orders.FirstOrDefault();
						if (first_order == null)
						{
							GarnoVan.DeleteOrder(order.id_order, out error);
							return;
						}

						var lock_obj = new object();

						// Первый заказ обрабатываем отдельно чтобы уникальный id_order присвоился для стола и официанта пришедшему на сайт.
						Task.Run(() =>
						{
							var item = ConvertToOrder(first_order);
							var response = GarnoVan.CreateOrder(order.id_order, first_order.ResultSum, $"Оплата заказа №{first_order.Number}", item, out string error);
							if (string.IsNullOrEmpty(error) && response != null)
							{
								lock (lock_obj)
								{
									Storage.AddData(new GarnoVanData()
									{
										data = response,
										status = Status.New,
										orderId = first_order.Id,
										order = item,
									}, true);
								}
							}
						});

						Parallel.ForEach(orders.Skip(1), iiko_order => {
							var item = ConvertToOrder(iiko_order);
							var response = GarnoVan.CreateOrder(Guid.NewGuid().ToString(), iiko_order.ResultSum, $"Оплата заказа №{iiko_order.Number}", item, out string error);
							if (string.IsNullOrEmpty(error) && response != null)
							{
								lock (lock_obj)
								{
									Storage.AddData(new GarnoVanData()
									{
										data = response,
										status = Status.New,
										orderId = iiko_order.Id,
										order = item,
									}, true);
								}
							}
						});
					}
					else if (!string.IsNullOrEmpty(order_uuid))
					{
						_logger.Info($"CreateOrders {order_uuid}", "order_list_callback");

						// A value that is not a GUID makes Guid.Parse throw. The outer catch logs
						// it, and the run ends for all remaining entries.
						var iiko_order = PluginContext.Operations.TryGetOrderById(Guid.Parse(order_uuid));
						if (iiko_order != null)
						{
							// Если заказ закрыт или удалён то удаляем его на Пэй2Ме
							if(iiko_order.Status == OrderStatus.Closed || iiko_order.Status == OrderStatus.Deleted)
							{
								GarnoVan.DeleteOrder(order.id_order, out error);
								return;
							}

							var item = ConvertToOrder(iiko_order);
							// The remote id_order is kept, so the remote entry is filled with this
							// POS order's contents.
							var response = GarnoVan.CreateOrder(order.id_order, iiko_order.ResultSum, $"Оплата заказа №{iiko_order.Number}", item, out error);
							if (string.IsNullOrEmpty(error) && response != null)
							{
								Storage.AddData(new GarnoVanData()
								{
									data = response,
									status = Status.New,
									orderId = iiko_order.Id,
									order = item,
								}, true);
							}
						}
						else
						{
							// Не нашли такой заказ на кассе удаляем его на Пэй2Ме
							GarnoVan.DeleteOrder(order.id_order, out error);
						}
						
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to get orders list", ex, "order_list_callback");
			}
			finally
			{
				orderListTimer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
			}
		}

        /// <summary>
        /// Builds the footer markup for the bill cheque. The block order is optional text before,
        /// the QR code, then optional text after.
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
		{
			var data = Storage.GetData(orderId);

			var xroot = new XElement("center");

			if(!string.IsNullOrEmpty(Properties.Settings.Default.before_qr_text))
            {
				// The element name comes from before_qr_size itself, so that setting must be a
				// valid XML name or XElement throws.
				var xbefore = new XElement(Properties.Settings.Default.before_qr_size);
				xbefore.Add(new XElement("center", Properties.Settings.Default.before_qr_text));
				xroot.Add(xbefore);
			}

			// The stored payment page URL is used only when an entry exists and always_gen_url is
			// off. Otherwise the URL comes from the bill_url template.
			if (data != null && !Properties.Settings.Default.always_gen_url)
			{
				var qrcode = new XElement("qrcode", data.data?.payment_page_url);
				qrcode.SetAttributeValue("size", Properties.Settings.Default.qr_size);
				xroot.Add(new XElement("center", qrcode));
			}
			else
			{
				var qrcode = new XElement("qrcode", GetUrl(orderId, data));
				qrcode.SetAttributeValue("size", Properties.Settings.Default.qr_size);
				xroot.Add(new XElement("center", qrcode));
			}

			if (!string.IsNullOrEmpty(Properties.Settings.Default.after_qr_text))
			{
				var xafter = new XElement(Properties.Settings.Default.after_qr_size);
				xafter.Add(new XElement("center", Properties.Settings.Default.after_qr_text));
				xroot.Add(xafter);
			}

			_logger.InfoOrder($"Printing bill cheque: {JsonConvert.SerializeObject(xroot)}", orderId, "BillChequePrinting");

			return new BillCheque
			{
				BeforeFooter = xroot,
			};
		}

		/// <summary>
		/// Fills the bill_url template from the order and the stored entry. Take the template
		/// "?o=${order_uuid}&amp;sum=${payment_sum}&amp;t=${table_id}". With ResultSum 1250,50, 250
		/// already paid and no table, the sum becomes "1000.50" with the comma swapped for a dot.
		/// The table placeholder is deleted because Replace with a null value removes the text.
		/// </summary>
		private string GetUrl(Guid orderId, GarnoVanData data)
		{
			var order = PluginContext.Operations.GetOrderById(orderId);
			var url = Properties.Settings.Default.bill_url
				.Replace("${order_uuid}", orderId.ToString())
				.Replace("${client_id}", Properties.Settings.Default.client_id)
				.Replace("${result_sum}", order.ResultSum.ToString().Replace(",", "."))
				.Replace("${payment_sum}", (order.ResultSum - order.ProcessedPaymentsSum).ToString().Replace(",", "."))
				.Replace("${waiter_id}", order.Waiter?.Id.ToString())
				.Replace("${order_number}", order.Number.ToString())
				.Replace("${table_id}", order.Tables?.FirstOrDefault()?.Number.ToString())
				.Replace("${id_order}", data?.data?.id_order)
				.Replace("${license_id}", PluginContext.Operations.GetHostRestaurant()?.IikoUid)
				.Replace("${waiter_phone}", GetPhone(order.Waiter?.CellPhone));

			// Убираем не заменёные параметры не попавшие в выборку 
			var regex = new Regex(@"\$\{.*?\}");
			// The non-greedy pattern removes each leftover "${...}" on its own, so unknown
			// placeholders leave no text in the URL.
			url = regex.Replace(url, "");

			return url;
		}

		// Проверка статуса заказа
		private void state_callback(object state)
		{
			// One status check per eligible entry is queued on its own task. The timer is held at
			// one hour until the loop has queued them all.
			try
			{
				// Чтобы колбэк не отрабатывал пока скрипт работает
				stateTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromHours(1));

				// Only New entries that already have a remote id_order are checked. Marking each
				// one Wait before queuing its task keeps the next tick from queuing it twice.
				Storage.GetAllData().Where(a => a.status == Status.New && !string.IsNullOrEmpty(a.data?.id_order)).ToList().ForEach(data =>
				{
					try
					{
						data.status = Status.Wait;

						Task.Run(() =>
						{
							try
							{
								// Null when the POS no longer knows the order, which is treated
								// like a closed or deleted order below.
								var order = PluginContext.Operations.TryGetOrderById(data.orderId);

								_logger.InfoOrder("Check order", order, "state_callback");
								_logger.InfoOrder($"Stored order data: {JsonConvert.SerializeObject(data)}", order, "state_callback");

								// Заказ удалили или закрыли или удалили, но еще числится в постоянном хранилище — ставим статус возврат / отмента или перевод на другой стол
								if (order == null || order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
								{
									_logger.InfoOrder($"Order state is {order?.Status}", order, "state_callback");
									// Return and then Canceled bracket the remote delete. The
									// delete's error is ignored, so the entry ends Canceled either
									// way.
									data.status = Status.Return;

									// Удаляем заказ на PayToMe
									if(data.data?.id_order != null)
									{
										GarnoVan.DeleteOrder(data.data.id_order, out string error);
									}
									
									data.status = Status.Canceled;
									return;
								}

								// Инициализируем статус
								var response = GarnoVan.GetStatus(data.data.id_order, out string err);
								data.response = response;
								// response_code = 0 означает - Успешное выполнение операции c id
								if(string.IsNullOrEmpty(err) && response.response_code == 0 && response.amount_captured_parent > decimal.Zero)
								{
									try
									{
										// Чтобы не учитывать деньги когда половина заказов оплачивается вручную.
										var sum = response.amount_captured_parent;
										if(response.split != null)
										{
											// With a split payment, only the "main" part is booked
											// to the order. For example, 1000 captured with 700
											// main and 300 to another destination books 700; a split
											// without a main part books nothing.
											sum = response.split.FirstOrDefault(a => a.type_dst == "main")?.amount ?? decimal.Zero;
										}

										// The status is still Wait here, so the finally block
										// makes it New and the entry is polled again.
										if (sum == decimal.Zero)
										{
											_logger.InfoOrder($"Sum is 0", order, "state_callback");
											return;
										}

										// Payment marks the booking in progress. Each catch below
										// sets New, so a failed booking is retried on a later
										// tick.
										data.status = Status.Payment;

										// When bill_order_before_payment is on and the order is
										// not yet billed, unprinted cooking items are printed
										// first and the order is then billed.
										if (order.Status != OrderStatus.Bill && Properties.Settings.Default.bill_order_before_payment)
										{
											// Печатаем невыбитые позиции номенклатуры, чтобы если заказ на Пэй2Ме закрыт, то вылезло предупреждение в приложении что не всё отозвалось на кассе
											var cooking_items = order.Items.OfType<IOrderCookingItem>().Where(a => !a.PrintTime.HasValue).ToList();
											if (cooking_items.Count > 0)
											{
												PluginContext.Operations.PrintOrderItems(order, cooking_items, PluginContext.Operations.AuthenticateByUser());
											}
											// Закрываем счет перед оплатой
											PluginContext.Operations.BillOrder(order, 30, PluginContext.Operations.AuthenticateByUser());
										}

										_logger.InfoOrder($"AddExternalPaymentItem {order.ResultSum}", order, "state_callback");
										// Passing the captured sum as amount, minimum and maximum
										// fixes the payment item at that sum before PayOrder runs.
										SetType(PaymentType, order.Id, sum, sum, sum, PluginContext.Operations);
										PluginContext.Operations.PayOrder(order, true, PluginContext.Operations.AuthenticateByUser(), null);

										// Closed is kept by the finally block and skips the
										// 30-second pause.
										data.status = Status.Closed;
									}
									catch (PaymentActionFailedException ex)
									{
										_logger.ErrorOrder("Payment action failed", order, ex, "state_callback");
										data.status = Status.New;
										PluginContext.Operations.AddWarningMessage($"Заказ {order.Number}: {ex.Message} {ex.Details}", "Garnovan");
									}
									catch (EntityAlreadyInUseException)
									{
										data.status = Status.New;
										PluginContext.Operations.AddWarningMessage($"GarnoVan: Заказ {order.Number} заблокирован", "Garnovan");
									}
									catch (Exception ex)
									{
										_logger.ErrorOrder("Failed to process payment", order, ex, "state_callback");
										data.status = Status.New;
										PluginContext.Operations.AddWarningMessage($"Заказ {order.Number}: {ex.Message}", "Garnovan");
									}
								}
							}
							catch (Exception ex)
							{
								// Failures before the payment step, such as the status request or
								// the remote delete, land here. The finally block returns a Wait
								// entry to New.
								_logger.Error("Failed to check order state", ex, "state_callback");
							}
							finally
							{
								// Не менять статус заказа если проверка оплаты прошла успешно и стоит статус closed
								if (data.status == Status.Wait)
								{
									data.status = Status.New;
								}

								// Сохраняем данные
								Storage.Save();

								// Маленькая пауза между запросами чтобы Иако на раз два не выгнал
								if (data.status != Status.Closed) Thread.Sleep(30 * 1000);
							}
						}, source.Token);
					}
					catch (Exception ex)
					{
						// Covers failures while queuing the task. The entry goes back to New so a
						// later tick can try again.
						_logger.Error("Failed to process stored order data", ex, "state_callback");
						if (data.status == Status.Wait)
						{
							data.status = Status.New;
						}
					}
				});
			}
			catch (Exception ex)
			{
				_logger.Error("Failed in state callback", ex, "state_callback");
			}
			finally
			{
				// Чтобы колбэк отрабатывал после того как весь скрипт отработал
				stateTimer.Change(TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
			}
		}

		// Типы оплаты и суммы заказа
		public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max, IOperationService operations)
		{
			// The order is read through PluginContext, while the edit session and submit go
			// through the operations argument.
			try
			{
				_logger.InfoOrder($"Set type '{type?.Name}' sum {sum}", orderId, "SetType");
				var order = PluginContext.Operations.GetOrderById(orderId);

				IEditSession editSession = operations.CreateEditSession();

				// Only the first payment of this type is considered. Zero deletes it, any other
				// sum changes it, and with no such payment a zero sum does nothing.
				var payment = order.Payments.FirstOrDefault(a => a.Type.Id == type.Id);

				// Если тип оплаты есть - обновляем ему цену, если 0 то удаляем
				if (payment != null)
				{
					if (sum == decimal.Zero)
					{
						_logger.InfoOrder($"Delete type {payment.Type.Name}", order, "SetType");
						editSession.DeletePaymentItem(payment, order);
					}
					else
					{
						_logger.InfoOrder($"Change type {payment.Type.Name}", order, "SetType");
						editSession.ChangePaymentItemSum(sum, min, max, payment, order);
					}
					operations.SubmitChanges(editSession, GetCredentials());
				}
				else if (sum != decimal.Zero)
				{
					// Добавляет тип оплаты и сразу меняет сумму. Если еще не создавать тип оплаты "payment" будет = null
					_logger.InfoOrder($"Add type {type.Name}", order, "SetType");
					// The payment is added and then changed in the same session so that the
					// minimum and maximum are set as well. Both changes are submitted together.
					var addedPayment = editSession.AddPaymentItem(sum, null, type, order);
					editSession.ChangePaymentItemSum(sum, min, max, addedPayment, order);
					operations.SubmitChanges(editSession, GetCredentials());
				}
			}
			catch (Exception ex)
			{
				_logger.ErrorOrder($"Failed to set payment type {type?.Name}", orderId, ex, "SetType");
				// Rethrown so that state_callback's catch blocks can return the entry to New and
				// show a warning.
				throw;
			}
		}

		/// <summary>
		/// Storage is saved before unsubscribing so that status changes made by running handlers
		/// are written. The timers stop, and the token cancels only check tasks that have not started.
		/// </summary>
		public void Dispose()
		{
			// Saving sits in its own try so that a failed write still lets the subscriptions and
			// timers be released.
			try
			{
				Storage.Save();
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to save storage on plugin dispose", ex, "Dispose");
			}

			// Enumerates the stack from the last subscription pushed to the first.
			foreach (var subscription in subscriptions)
			{
				subscription.Dispose();
			}
      stateTimer?.Dispose();
      orderListTimer?.Dispose();
      source?.Cancel();
		}
		/// <summary>
		/// Used for every SubmitChanges in SetType. It authenticates with the pin held by
		/// SettingsSecretWrapper.
		/// </summary>
		public static ICredentials GetCredentials()
		{
			return PluginContext.Operations.AuthenticateByPin(SettingsSecretWrapper.Pin);
		}

		/// <summary>
		/// Keeps remote orders in step with POS orders. It registers new orders that share a table
		/// or waiter with an active entry, cancels entries of removed or closed orders, and pushes
		/// content changes.
		/// </summary>
		public void OnNext(EntityChangedEventArgs<IOrder> value)
		{
			try
			{
				_logger.Info($"Order changed event: {value.EventType}", "OnNext");
				// Текущий заказ
				var order = value.Entity;
				// Проверка на банкет
				if (order.IsBanquetOrder)
				{
					// Banquet orders are handled only once their reserve is confirmed.
					if (order.Reserve == null || order.Reserve.Status != ReserveStatus.Confirmed)
					{
						return;
					}
				}

				// Смотрим не удалили ли заказ
				if (order != null)
				{
					_logger.InfoOrder($"Order status is {order.Status}", order, "OnNext");
				}
				else
				{
					return;
				}

				// Null when no entry exists for this order, and each branch below checks for that.
				GarnoVanData data = Storage.GetData(order.Id);

				// Если появился новый стол то регистрируем заказ в Пэй2Ме
				if (value.EventType == EntityEventType.Added)
				{
					var table = value.Entity.Tables.FirstOrDefault().Number;

					// A new order is registered only when an active New or Wait entry already sits
					// on the same table, or a waiter-flagged entry has the same waiter id. For
					// example, a second order opened on a table with an active entry gets its own
					// remote order.
					var data_list = Storage.GetAllData().Where(a => a.status == Status.New || a.status == Status.Wait);

					if (data_list.Any(a => a.order.table_id == table.ToString()) ||
						data_list.Any(x => x.waiter && x.order.waiter_id == value.Entity.Waiter?.Id.ToString()))
					{
						var iiko_order = ConvertToOrder(order);
						_logger.InfoOrder($"Create order on table {table}", order, "OnNext");
						// The null id lets the remote service assign one. The response is stored
						// only when no error came back.
						var response = GarnoVan.CreateOrder(null, order.ResultSum, $"Оплата заказа №{order.Number}", iiko_order, out string error);
						if (string.IsNullOrEmpty(error))
						{
							Storage.AddData(new GarnoVanData()
							{
								orderId = order.Id,
								order = iiko_order,
								data = response,
								status = Status.New,
							}, true);
						}
					}
				}

				// Смотрим не удалили ли заказ и если да то удаляем его на стороне Пэй2Ме, не знаю почему он удаляется в статусе Closed
				if (value.EventType == EntityEventType.Removed || order.Status == OrderStatus.Deleted)
				{
					_logger.InfoOrder($"Order was deleted", order, "OnNext");
					// Without a stored entry there is nothing remote to delete, and the event only
					// ends processing.
					if (data != null)
					{
						data.status = Status.Return;
						if (data.data?.id_order != null)
						{
							GarnoVan.DeleteOrder(data.data.id_order, out string error);
						}

						data.status = Status.Canceled;
					}
					return;
				}

				// A closed order whose entry is still New is withdrawn remotely. Processing then
				// continues to the sum checks below.
				if (order.Status == OrderStatus.Closed && data != null && data.status == Status.New)
				{
					data.status = Status.Return;
					GarnoVan.DeleteOrder(data.data.id_order, out string error);
					data.status = Status.Canceled;
				}

				if (order.ResultSum == decimal.Zero)
				{
					return;
				}

				// Если все сделано то не обновляем заказ на Пэй2Ме	
				if (order.ProcessedPaymentsSum == order.ResultSum)
				{
					return;
				}

				// Only entries that are New or Wait are updated, so Payment, Closed and Canceled
				// entries stay as they are.
				if ((data != null && data.status == Status.New) || data?.status == Status.Wait)
				{
					var iiko_order = ConvertToOrder(order);

					// Обновляем заказы у которых изменилась сумма или состав заказа
					if (JsonConvert.SerializeObject(iiko_order) != JsonConvert.SerializeObject(data.order))
					{
						_logger.InfoOrder("Order changed", order, "OnNext");
						_logger.InfoOrder($"Stored order data: {JsonConvert.SerializeObject(data)}", order, "OnNext");

						var response = GarnoVan.CreateOrder(data.data.id_order, order.ResultSum, $"Оплата заказа №{order.Number}", iiko_order, out string error);
						if (string.IsNullOrEmpty(error))
						{
							// Stored only on success, so after a failed update the JSON still
							// differs and the next change event tries again.
							data.order = iiko_order;
							data.data = response;
						}
					}
					else
					{
						_logger.InfoOrder($"Order not changed", order, "OnNext");
					}
				}
				else
				{
					_logger.InfoOrder($"Order status is {data?.status}", order, "OnNext");
				}

				// Обновление деталей заказа
				Storage.Save();
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to handle order changed event", ex, "OnNext");
			}
		}
		public void OnError(Exception error)
		{
		}
		public void OnCompleted()
		{
		}
		/// <summary>
		/// A null order gives an empty Order. Status New maps to open and Bill to freeze, while
		/// every other status, closed or deleted included, maps to paid.
		/// </summary>
		public static Order ConvertToOrder(IOrder order)
		{
			if (order == null)
			{
				return new Order();
			}

			return new Order()
			{
				table_id = order.Tables.FirstOrDefault()?.Number.ToString(),
				order_uuid = order.Id.ToString(),
				order_number = order.Number.ToString(),
				status = order.Status == OrderStatus.New ? State.open : order.Status == OrderStatus.Bill ? State.freeze : State.paid,
				result_sum = order.ResultSum,
				full_sum = order.FullSum,
				discount = order.FullSum - order.ResultSum,
				items = GetOrderItems(order.Items),
				waiter_id = (order.Waiter ?? order.Cashier)?.Id.ToString(),
				waiter_name = order.Waiter?.Name ?? order.Cashier?.Name,
				pos_order_type = GetOrderType(order),
				waiter_phone = GetPhone(order.Waiter?.CellPhone),
			};
		}

		/// <summary>
		/// Strips brackets, spaces, dashes and plus signs, and replaces a leading 8 with 7. "8
		/// (900) 000-00-00" and "+7 900 000-00-00" both become "79000000000". Empty input gives
		/// null.
		/// </summary>
		private static string GetPhone(string cellPhone)
		{
			if (string.IsNullOrEmpty(cellPhone))
			{
				return null;
			}

			cellPhone = cellPhone.Replace("(", "").Replace(")", "").Replace(" ", "").Replace("-", "").Replace("+", "").Trim();
			if (cellPhone.StartsWith("8"))
			{
				cellPhone = '7' + cellPhone.Substring(1);
			}

			return cellPhone;
		}

		/// <summary>
		/// The delivery check comes first, so a delivery order is never reported as a banquet.
		/// Every other order is reported as a table order.
		/// </summary>
		private static string GetOrderType(IOrder order)
		{
			// Доставка
			if (order is IDeliveryOrder)
			{
				return "delivery";
			}
			// Банкет
			if (order.IsBanquetOrder)
			{
				return "banquet";
			}
			// На столике
			// Самовывоз
			// На вынос
			return "table-order";
		}

		/// <summary>
		/// Flattens order items into a single list. A product is followed by its modifiers. A
		/// compound item yields its primary part and that part's modifiers, then its secondary part
		/// and that part's modifiers, then its common modifiers. Deleted items are skipped.
		/// </summary>
		public static List<Item> GetOrderItems(IReadOnlyList<IOrderRootItem> items)
		{
			var list = new List<Item>();
			foreach (var item in items)
			{
				if (item.Deleted) continue;
				if (item is IOrderProductItem)
				{
					// Простой товар или основная часть составного товара
					var productItem = item as IOrderProductItem;

					// The unit price is ResultSum divided by Amount. For example, price 200,
					// amount 2 and result 360 give price 180 and discount 20. An amount of zero
					// makes the decimal division throw.
					list.Add(new Item()
					{
						id = productItem.Id.ToString(),
						name = productItem.Product.Name,
						vat = productItem.TaxPercent ?? 0,
						result_sum = productItem.ResultSum,
						quantity = productItem.Amount,
						description = productItem.Product.Description,
						base_price = productItem.Price,
						price = productItem.ResultSum / productItem.Amount,
						discount = productItem.Price - (productItem.ResultSum / productItem.Amount),
						thumb = "",
					});

					foreach (var mod in productItem.AssignedModifiers)
					{
						list.Add(new Item()
						{
							id = mod.Id.ToString(),
							name = mod.Product.Name,
							vat = mod.TaxPercent ?? 0,
							result_sum = mod.ResultSum,
							quantity = mod.Amount,
							description = mod.Product.Description,
							base_price = mod.Price,
							price = mod.ResultSum / mod.Amount,
							discount = mod.Price - (mod.ResultSum / mod.Amount),
							thumb = "",
						});
					}
				}
				else if (item is IOrderCompoundItem)
				{
					// Составной товар
					var compoundItem = item as IOrderCompoundItem;

					// Первичная часть
					if (compoundItem.PrimaryComponent != null)
					{
						// Component lines take the compound item's Amount as their quantity and
						// divide their own ResultSum by it.
						list.Add(new Item()
						{
							id = compoundItem.PrimaryComponent.Id.ToString(),
							name = compoundItem.PrimaryComponent.Product.Name,
							vat = compoundItem.PrimaryComponent.TaxPercent ?? 0,
							result_sum = compoundItem.PrimaryComponent.ResultSum,
							quantity = compoundItem.Amount,
							description = compoundItem.PrimaryComponent.Product.Description,
							base_price = compoundItem.PrimaryComponent.Price,
							price = compoundItem.PrimaryComponent.ResultSum / compoundItem.Amount,
							discount = compoundItem.PrimaryComponent.Price - (compoundItem.PrimaryComponent.ResultSum / compoundItem.Amount),
							thumb = "",
						});

						if (compoundItem.PrimaryComponent.Modifiers.Count > 0)
						{
							foreach (var mod in compoundItem.PrimaryComponent.Modifiers)
							{
								list.Add(new Item()
								{
									id = mod.Id.ToString(),
									name = mod.Product.Name,
									vat = mod.TaxPercent ?? 0,
									result_sum = mod.ResultSum,
									quantity = mod.Amount,
									description = mod.Product.Description,
									base_price = mod.Price,
									price = mod.ResultSum / mod.Amount,
									discount = mod.Price - (mod.ResultSum / mod.Amount),
									thumb = "",
								});
							}
						}
					}

					// Вторичная часть
					if (compoundItem.SecondaryComponent != null)
					{
						list.Add(new Item()
						{
							id = compoundItem.SecondaryComponent.Id.ToString(),
							name = compoundItem.SecondaryComponent.Product.Name,
							vat = compoundItem.SecondaryComponent.TaxPercent ?? 0,
							result_sum = compoundItem.SecondaryComponent.ResultSum,
							quantity = compoundItem.Amount,
							description = compoundItem.SecondaryComponent.Product.Description,
							base_price = compoundItem.SecondaryComponent.Price,
							price = compoundItem.SecondaryComponent.ResultSum / compoundItem.Amount,
							discount = compoundItem.SecondaryComponent.Price - (compoundItem.SecondaryComponent.ResultSum / compoundItem.Amount),
							thumb = "",
						});

						if (compoundItem.SecondaryComponent.Modifiers.Count > 0)
						{
							foreach (var mod in compoundItem.SecondaryComponent.Modifiers)
							{
								list.Add(new Item()
								{
									id = mod.Id.ToString(),
									name = mod.Product.Name,
									vat = mod.TaxPercent ?? 0,
									result_sum = mod.ResultSum,
									quantity = mod.Amount,
									description = mod.Product.Description,
									base_price = mod.Price,
									price = mod.ResultSum / mod.Amount,
									discount = mod.Price - (mod.ResultSum / mod.Amount),
									thumb = "",
								});
							}
						}
					}

					// Общие модификаторы
					foreach (var mod in compoundItem.CommonModifiers)
					{
						list.Add(new Item()
						{
							id = mod.Id.ToString(),
							name = mod.Product.Name,
							vat = mod.TaxPercent ?? 0,
							result_sum = mod.ResultSum,
							quantity = mod.Amount,
							description = mod.Product.Description,
							base_price = mod.Price,
							price = mod.ResultSum / mod.Amount,
							discount = mod.Price - (mod.ResultSum / mod.Amount),
							thumb = "",
						});
					}
				}
				else
				{
					// Item types other than product and compound are only logged and leave no line
					// in the list.
					_logger.Info($"Unsupported order item type: {item.GetType().FullName}", "GetOrderItems");
				}
			}
			return list;
		}
	}
}
