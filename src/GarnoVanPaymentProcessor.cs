/*
 * Connects the POS payment plugin API to the GarnoVan service. Most callbacks only log through one
 * shared static logger, and CollectData throws so the payment cannot be added by hand. The two
 * return callbacks refund through GarnoVan.RefundOrder when manual_return_enabled is off. They
 * record progress on the order's record from CalviTec.Storage: Return while the refund runs, then
 * Canceled on success or Closed on failure. The file also declares two serializable data classes
 * for an order list reply (request id, response code and description, and orders with state,
 * amount and custom data).
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.CalviTec
{
    /// <summary>
    /// This processor is registered under the key "GarnoVan". Pay and cancel calls only write to the
    /// log. Only the two interactive return paths contact the service.
    /// </summary>
    public class GarnoVanPaymentProcessor : IPaymentProcessor
    {
        /// <summary>
        /// The logger is static, so every processor instance writes through the same logger.
        /// InfoOrder is called with either an IOrder or a nullable order id.
        /// </summary>
        private static readonly Logger.PluginLogger _logger = new Logger.PluginLogger("GarnoVanPaymentProcessor");

        public string PaymentSystemKey => "GarnoVan";

        public string PaymentSystemName => "GarnoVan";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            _logger.InfoOrder($"CanPaySilently on sum {sum}", orderId, nameof(CanPaySilently));
            // Any sum, order and payment type is accepted for silent payment, because no check
            // runs before returning true.
            return true;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            _logger.InfoOrder("CollectData", orderId, nameof(CollectData));
            // Manual adding of this payment type is refused by always throwing. The message tells
            // the cashier it cannot be added by hand.
            throw new PaymentActionFailedException("Нельзя добавлять вручную", false);
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            _logger.InfoOrder($"EmergencyCancelPayment on sum {sum}", orderId, nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

            _logger.InfoOrder($"EmergencyCancelPaymentSilently on sum {sum}", orderId, nameof(EmergencyCancelPaymentSilently));
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            // Always returning false means this processor takes no action when a preliminary
            // payment is edited.
            return false;
        }

        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            _logger.InfoOrder($"Pay on sum {sum}", order, nameof(Pay));
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

            _logger.InfoOrder($"PaySilently on sum {sum}", order, nameof(PaySilently));
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

            _logger.InfoOrder($"ReturnPayment on sum {sum}", orderId, nameof(ReturnPayment));
            // When manual returns are enabled, the method returns at once after logging, with no
            // refund call and no change to the stored record.
            if (Properties.Settings.Default.manual_return_enabled)
            {
                return;
            }

            // orderId.Value needs a value. A null id throws InvalidOperationException before the
            // stored record is read or changed.
            var data = CalviTec.Storage.GetData(orderId.Value);
            // The status is set before the service call, so the stored record already shows Return
            // while RefundOrder runs.
            data.status = Status.Return;
            var result = GarnoVan.RefundOrder(orderId.Value, sum, out var error);
            // The refund counts as failed if RefundOrder reports an error string or a non-zero
            // response_code. For example, response_code 3 with an empty error still takes the
            // failure branch.
            if (!string.IsNullOrEmpty(error) || result.response_code != 0)
            {
                // The logged text prefers the error from the call and uses the service's
                // response_desc only when error is null.
                _logger.ErrorOrder("Refund error: " + (error ?? result.response_desc), orderId, nameof(ReturnPayment));

                if (Properties.Settings.Default.manual_return_enabled)
                {
                    if (viewManager.ShowYesNoPopup("Не успешный возврат", $"{error ?? result.response_desc}\r\nВсе равно вернуть заказ?"))
                    {
                        // When the cashier answers yes, the record is marked Canceled and the
                        // method returns normally, so the return goes ahead despite the failed
                        // refund.
                        data.status = Status.Canceled;
                        return;
                    }
                }

                // On failure the status moves from Return to Closed before throwing, so the record
                // does not stay in Return after the exception aborts the operation.
                data.status = Status.Closed;
                throw new PaymentActionFailedException(error ?? result.response_desc, false);
            }

            // Reached only when the refund succeeded. Canceled is the final status for a refunded
            // order.
            data.status = Status.Canceled;
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

            // The silent return does not call the service or touch the stored record. It only
            // logs.
            _logger.InfoOrder($"ReturnPaymentSilently on sum {sum}", orderId, nameof(ReturnPaymentSilently));
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

            _logger.InfoOrder($"ReturnPaymentWithoutOrder on sum {sum}", orderId, nameof(ReturnPaymentWithoutOrder));
            if (Properties.Settings.Default.manual_return_enabled)
            {
                return;
            }

            // Same flow as ReturnPayment. Without an order id nothing can be refunded on the
            // service, so the return is aborted.
            if (!orderId.HasValue)
            {
                throw new PaymentActionFailedException("Не найден заказ для возврата", false);
            }

            var data = CalviTec.Storage.GetData(orderId.Value);
            // The refund and status steps from here match ReturnPayment, with the same Return,
            // Canceled and Closed transitions.
            data.status = Status.Return;
            var result = GarnoVan.RefundOrder(orderId.Value, sum, out var error);
            if (!string.IsNullOrEmpty(error) || result.response_code != 0)
            {
                _logger.ErrorOrder("Refund error: " + (error ?? result.response_desc), orderId, nameof(ReturnPaymentWithoutOrder));

                if (Properties.Settings.Default.manual_return_enabled)
                {
                    if (viewManager.ShowYesNoPopup("Не успешный возврат", $"{error ?? result.response_desc}\r\nВсе равно вернуть заказ?"))
                    {
                        data.status = Status.Canceled;
                        return;
                    }
                }

                data.status = Status.Closed;
                throw new PaymentActionFailedException(error ?? result.response_desc, false);
            }

            data.status = Status.Canceled;
        }
    }

    /// <summary>
    /// Properties keep the service's snake_case names as they stand, so they line up with those
    /// field names when serialized.
    /// </summary>
    [Serializable]
    public class OrderListResponse
    {
        public string id_request { get; set; }

        public int response_code { get; set; }

        public string response_desc { get; set; }

        /// <summary>
        /// Each entry is one order from the reply.
        /// </summary>
        public List<OrderListItem> order_list { get; set; }
    }

    [Serializable]
    public class OrderListItem
    {
        public string state { get; set; }

        /// <summary>
        /// Holds arbitrary extra fields per order as untyped object values keyed by name.
        /// </summary>
        public Dictionary<string, object> custom_data { get; set; }

        public string id_order { get; set; }

        /// <summary>
        /// A decimal, so money values keep exact decimal digits and are not rounded to binary
        /// floating point.
        /// </summary>
        public decimal amount { get; set; }
    }

}
