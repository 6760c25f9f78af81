/*
 * Writes plugin log lines through the platform log, each prefixed with [class:caller]. The class
 * name is fixed at construction, and the compiler fills in the caller from the calling member.
 * Info, Warn and Error variants can tag a message with a regular or kitchen order, or with just
 * its id, shortened by ToTrimString. Overloads without an exception forward to the matching
 * exception overload, and private builders decide how message and tag combine.
 */
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.CalviTec.Extensions;
using Resto.Front.Api.CalviTec.Logger;
using Resto.Front.Api.Plugin;
using System;
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.CalviTec.Logger
{
    public class PluginLogger
    {
        /// <summary>
        /// This is the name shown before the colon in every prefix; CredentialsHelper passes
        /// nameof(CredentialsHelper), and nameof(Storage&lt;T&gt;) gives just Storage.
        /// </summary>
        private readonly string _className;

        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>
        /// Callers pass only the message and caller is filled in through CallerMemberName, so a
        /// call from Save inside Storage logs [Storage:Save] followed by the message.
        /// </summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }

        /// <summary>
        /// Tags the message with the order id alone: Saved with id
        /// 0f8fad5b-d9cb-469f-a165-70867728950e logs Saved (O-0f8f..950e).
        /// </summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// Behaves like the Guid form when a value is present; a null id leaves the message
        /// untagged.
        /// </summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>
        /// Tags the message with the order number and the shortened id, so order 12 gives message
        /// (O #12-0f8f..950e); a null order leaves the message untagged.
        /// </summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>
        /// Records only that the caller ran: the builder returns the empty message for a null
        /// order, so the line is the prefix followed by a space.
        /// </summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");
        }

        /// <summary>
        /// Logs just the order tag, as in [class:caller] O #12-0f8f..950e, because an empty message
        /// makes the builder return the tag alone.
        /// </summary>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        /// <summary>
        /// Logs only the id tag, such as O-0f8f..950e, after the prefix.
        /// </summary>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>
        /// Works like InfoOrder for kitchen orders, with a tag that starts with KO instead of O, as
        /// in message (KO #7-0f8f..950e).
        /// </summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }

        /// <summary>
        /// Logs only the kitchen-order tag; a null kitchen order gives the prefix and an empty
        /// message.
        /// </summary>
        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        /// <summary>
        /// Tags the message with the kitchen-order id alone, as message (KO-0f8f..950e).
        /// </summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }

        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>
        /// A non-null exception is appended as ". Ex: " plus its full ToString text, stack trace
        /// included, inside the same warning line.
        /// </summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Passes caller on explicitly, because left to its default the compiler would fill it with
        /// WarnOrder, and the log would name this method instead of the real caller.
        /// </summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, order, null, caller);
        }

        /// <summary>
        /// Forwards with no exception; the exception overload below builds the id tag.
        /// </summary>
        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// A null id reaches the builder, which then logs the message without a tag.
        /// </summary>
        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Kitchen-order warning without an exception; caller is passed through for the same reason
        /// as in WarnOrder.
        /// </summary>
        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }

        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Shared body for order warnings: the tagged message and the optional exception text end
        /// up in one string passed to Log.Warn.
        /// </summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// With no id value, the line holds just the message and any exception text.
        /// </summary>
        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// A null kitchen order leaves the message untagged, as with regular orders.
        /// </summary>
        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}{(ex == null ? "" : $". Ex: {ex}")}");
        }

        /// <summary>
        /// Unlike Warn, Error hands the exception to Log.Error as a separate argument and leaves
        /// its formatting to the platform log; with no exception, only the text is logged.
        /// </summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
            }
        }

        /// <summary>
        /// Forwards to the exception overload with null, carrying caller through so the log names
        /// the original method.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, order, null, caller);
        }

        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }

        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// A null id is allowed and only drops the tag.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }

        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>
        /// Each branch builds the same tagged message; the branch decides only whether the
        /// exception is passed along with it.
        /// </summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
            }
        }

        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
            }
        }

        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// Error for a nullable id; when orderId has no value, the line carries the bare message.
        /// </summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
            }
            else
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
            }
        }

        /// <summary>
        /// Combines message and order tag: a null order gives the message, an empty message gives
        /// the tag, an empty tag gives the message, and otherwise the result is message (tag).
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            if (order == null) return message;
            string s = BuildOrderMessage(order);
            if (string.IsNullOrEmpty(message))
                return s;
            if (string.IsNullOrEmpty(s))
                return message;
            return message + " (" + s + ")";
        }

        /// <summary>
        /// Id tags are never empty, so only an empty message changes the shape: Saved and an id
        /// give Saved (O-0f8f..950e), while an empty message gives O-0f8f..950e.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            string s = BuildOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return s;
            return message + " (" + s + ")";
        }

        /// <summary>
        /// Unwraps the nullable id; without a value, the message comes back unchanged, even when it
        /// is empty.
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            if (!orderId.HasValue) return message;
            return BuildMessageWithOrderId(message, orderId.Value);
        }

        /// <summary>
        /// Applies the same combination rules as BuildMessageWithOrder to the kitchen-order tag.
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null) return message;
            string s = BuildKitchenOrderMessage(order);
            if (string.IsNullOrEmpty(message))
                return s;
            if (string.IsNullOrEmpty(s))
                return message;
            return message + " (" + s + ")";
        }

        /// <summary>
        /// Kitchen counterpart of the id builder: the tag alone for an empty message, otherwise
        /// message (KO-tag).
        /// </summary>
        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            string s = BuildKitchenOrderIdMessage(orderId);
            if (string.IsNullOrEmpty(message))
                return s;
            return message + " (" + s + ")";
        }

        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null) return "";
            // Gives the number plus the first and last four id characters, as O #12-0f8f..950e,
            // which keeps lines short while still showing both ends of the id.
            return $"O #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        /// <summary>
        /// Id-only tag without a number: O-0f8f..950e.
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            return $"O-{orderId.ToTrimString(4)}";
        }

        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null) return "";
            // Same layout as the order tag with KO in front, as KO #7-0f8f..950e.
            return $"KO #{order.Number}-{order.Id.ToTrimString(4)}";
        }

        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString(4)}";
        }
    }
}
