using System;
using System.Runtime.CompilerServices;
using Resto.Front.Api.RalvoRio.Extensions;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Kitchen;

namespace Resto.Front.Api.RalvoRio.Logger
{
    /// <summary>
    /// Логгер плагина поверх PluginContext.Log.
    /// Каждое сообщение получает префикс [класс:метод]; метод берётся из CallerMemberName.
    /// При передаче заказа к сообщению добавляются его номер и сокращённый id.
    /// </summary>
    public class PluginLogger
    {
        /// <summary>
        /// Fixed per instance. The method part of the prefix is filled in by CallerMemberName at
        /// each call site, or by whatever caller value is passed explicitly.
        /// </summary>
        private readonly string _className;

        /// <param name="className">имя класса, в котором создан экземпляр логгера; подставить можно через nameof(MyClass).</param>
        public PluginLogger(string className)
        {
            _className = className;
        }

        /// <summary>Информационное сообщение без заказа.</summary>
        public void Info(string message, [CallerMemberName] string caller = "")
        {
            // Every line has the form "[class:method] message", e.g. "[Payments:OnPaid] done".
            PluginContext.Log.Info($"[{_className}:{caller}] {message}");
        }


        /// <summary>Информационное сообщение с id заказа.</summary>
        public void InfoOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }
        
        /// <summary>Информационное сообщение с id заказа, если он задан.</summary>
        public void InfoOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
        }

        /// <summary>Информационное сообщение с заказом (подставляются номер и id из BuildMessageWithOrder).</summary>
        public void InfoOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
        }

        /// <summary>Сообщение только с префиксом вызывающего метода, без заказа.</summary>
        public void InfoCallerOnly([CallerMemberName] string caller = "")
        {
            // With no order the body is empty, so the logged line is just "[class:method] " with a
            // trailing space.
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", null)}");
        }

        /// <summary>Сообщение с префиксом вызывающего метода и номером/id заказа.</summary>
        public void InfoOrderCallerOnly(IOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrder("", order)}");
        }

        /// <summary>Сообщение с префиксом вызывающего метода и id заказа.</summary>
        public void InfoOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithOrderId("", orderId)}");
        }

        /// <summary>Информационное сообщение с кухонным заказом (подставляются номер и id из BuildMessageWithKitchenOrder).</summary>
        public void InfoKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
        }
        
        /// <summary>Сообщение с префиксом вызывающего метода и номером/id кухонного заказа.</summary>
        public void InfoKOrderCallerOnly(IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrder("", order)}");
        }

        /// <summary>Информационное сообщение с id кухонного заказа.</summary>
        public void InfoKOrderId(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
        }
        
        /// <summary>Сообщение с префиксом вызывающего метода и id кухонного заказа.</summary>
        public void InfoKOrderIdCallerOnly(Guid orderId, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Info($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId("", orderId)}");
        }

        /// <summary>Предупреждение без заказа; исключение добавляется, если пришло.</summary>
        public void Warn(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // ex.ToString() is folded into the message string, so the stack trace and inner
            // exceptions end up in the same log line.
            PluginContext.Log.Warn($"[{_className}:{caller}] {message}" + (ex == null ? "" : $". Ex: {ex}"));
        }

        /// <summary>Предупреждение с привязкой к заказу: номер и часть GUID в сообщении.</summary>
        public void WarnOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            // Forwarding overloads must pass caller on. If they don't, CallerMemberName would
            // record "WarnOrder" instead of the real calling method.
            WarnOrder(message, order, null, caller);
        }
        
        /// <summary>Предупреждение с привязкой к заказу: часть GUID в сообщении.</summary>
        public void WarnOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }
        
        /// <summary>Предупреждение с привязкой к заказу: часть GUID в сообщении.</summary>
        public void WarnOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            WarnOrder(message, orderId, null, caller);
        }

        /// <summary>Предупреждение с привязкой к кухонному заказу: номер и часть GUID в сообщении.</summary>
        public void WarnKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, order, null, caller);
        }
        
        /// <summary>Предупреждение с привязкой к кухонному заказу: часть GUID в сообщении.</summary>
        public void WarnKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            WarnKOrder(message, orderId, null, caller);
        }

        /// <summary>Предупреждение с привязкой к заказу (номер + часть GUID) и исключением.</summary>
        public void WarnOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}" + (ex == null ? "" : $". Ex: {ex}"));
        }
        
        /// <summary>Предупреждение с привязкой к заказу (часть GUID) и исключением.</summary>
        public void WarnOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}" + (ex == null ? "" : $". Ex: {ex}"));
        }
        
        /// <summary>Предупреждение с привязкой к заказу (часть GUID) и исключением.</summary>
        public void WarnOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}" + (ex == null ? "" : $". Ex: {ex}"));
        }

        /// <summary>Предупреждение с привязкой к кухонному заказу (номер + часть GUID) и исключением.</summary>
        public void WarnKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}" + (ex == null ? "" : $". Ex: {ex}"));
        }
        
        /// <summary>Предупреждение с привязкой к кухонному заказу (часть GUID) и исключением.</summary>
        public void WarnKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            PluginContext.Log.Warn($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}" + (ex == null ? "" : $". Ex: {ex}"));
        }

        /// <summary>Ошибка без заказа; исключение добавляется, если пришло.</summary>
        public void Error(string message, Exception ex = null, [CallerMemberName] string caller = "")
        {
            // A null exception goes through the message-only overload, so the two-argument
            // Log.Error call only ever receives a real exception.
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {message}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {message}", ex);
        }

        /// <summary>Ошибка с привязкой к заказу (номер и часть GUID).</summary>
        public void ErrorOrder(string message, IOrder order, [CallerMemberName] string caller = "")
        {
            // caller is passed through for the same reason as in WarnOrder; leaving it out would
            // log "ErrorOrder" as the method.
            ErrorOrder(message, order, null, caller);
        }
        
        /// <summary>Ошибка с привязкой к кухонному заказу (номер и часть GUID).</summary>
        public void ErrorKOrder(string message, IKitchenOrder order, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, order, null, caller);
        }
        
        /// <summary>Ошибка с привязкой к заказу (часть GUID).</summary>
        public void ErrorOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }
        
        /// <summary>Ошибка с привязкой к заказу (часть GUID).</summary>
        public void ErrorOrder(string message, Guid? orderId, [CallerMemberName] string caller = "")
        {
            ErrorOrder(message, orderId, null, caller);
        }
        
        /// <summary>Ошибка с привязкой к кухонному заказу (часть GUID).</summary>
        public void ErrorKOrder(string message, Guid orderId, [CallerMemberName] string caller = "")
        {
            ErrorKOrder(message, orderId, null, caller);
        }

        /// <summary>Ошибка с привязкой к заказу (номер и часть GUID) и исключением.</summary>
        public void ErrorOrder(string message, IOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrder(message, order)}", ex);
        }
        
        /// <summary>Ошибка с привязкой к заказу (часть GUID) и исключением.</summary>
        public void ErrorOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }
        
        /// <summary>Ошибка с привязкой к заказу (часть GUID) и исключением.</summary>
        public void ErrorOrder(string message, Guid? orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithOrderId(message, orderId)}", ex);
        }

        /// <summary>Ошибка с привязкой к кухонному заказу (номер и часть GUID) и исключением.</summary>
        public void ErrorKOrder(string message, IKitchenOrder order, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrder(message, order)}", ex);
        }
        
        /// <summary>Ошибка с привязкой к кухонному заказу (часть GUID) и исключением.</summary>
        public void ErrorKOrder(string message, Guid orderId, Exception ex, [CallerMemberName] string caller = "")
        {
            if (ex == null)
            {
                PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}");
                return;
            }

            PluginContext.Log.Error($"[{_className}:{caller}] {BuildMessageWithKitchenOrderId(message, orderId)}", ex);
        }

        /// <summary>
        /// Собираем сообщение с привязкой к заказу: {message} (O #{Number}-{id}).
        /// </summary>
        private string BuildMessageWithOrder(string message, IOrder order = null)
        {
            // A null order returns the message unchanged, even when it is empty, so no "()"
            // appears.
            if (order == null) return message;
            var orderMessage = BuildOrderMessage(order);
            // An empty message yields the order tag alone, without parentheses. This is what the
            // *CallerOnly methods rely on.
            if (String.IsNullOrEmpty(message)) return orderMessage;
            if (String.IsNullOrEmpty(orderMessage)) return message;
            // Example: message "Paid", Number 17, Id 1b2c3d4e-0000-0000-0000-00000000a9f0 gives
            // "Paid (O #17-1b2c..a9f0)".
            return $"{message} ({orderMessage})";
        }
        
        /// <summary>
        /// Собираем сообщение с привязкой к заказу: {message} (O-{id}).
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildOrderIdMessage(orderId);
            // There is no null check on the id. Guid.Empty still gets a tag, "O-0000..0000".
            if (String.IsNullOrEmpty(message)) return orderMessage;
            return $"{message} ({orderMessage})";
        }
        
        /// <summary>
        /// Собираем сообщение с привязкой к заказу, если id задан: {message} (O-{id}).
        /// </summary>
        private string BuildMessageWithOrderId(string message, Guid? orderId)
        {
            // A null id leaves the message untouched, with no "O-" tag added.
            return orderId.HasValue ? BuildMessageWithOrderId(message, orderId.Value) : message;
        }

        /// <summary>
        /// Собираем сообщение с привязкой к кухонному заказу: {message} (KO #{Number}-{id}).
        /// </summary>
        private string BuildMessageWithKitchenOrder(string message, IKitchenOrder order = null)
        {
            if (order == null) return message;
            var orderMessage = BuildKitchenOrderMessage(order);
            if (String.IsNullOrEmpty(message)) return orderMessage;
            if (String.IsNullOrEmpty(orderMessage)) return message;
            return $"{message} ({orderMessage})";
        }
        
        /// <summary>
        /// Собираем сообщение с привязкой к кухонному заказу: {message} (KO-{id}).
        /// </summary>
        private string BuildMessageWithKitchenOrderId(string message, Guid orderId)
        {
            var orderMessage = BuildKitchenOrderIdMessage(orderId);
            if (String.IsNullOrEmpty(message)) return orderMessage;
            return $"{message} ({orderMessage})";
        }

        /// <summary>
        /// Построение сообщения относящегося к заказу (O #{Number}-{id}).
        /// </summary>
        private string BuildOrderMessage(IOrder order = null)
        {
            if (order == null) return "";
            // The number comes first, then the id shortened to 4+4 characters by ToTrimString.
            return $"O #{order.Number}-{order.Id.ToTrimString()}";
        }
        
        /// <summary>
        /// Построение сообщения относящегося к заказу (O-{id}).
        /// </summary>
        private string BuildOrderIdMessage(Guid orderId)
        {
            // When only an id is at hand, the tag is "O-" without a number, so "O #" lines can be
            // told apart from id-only lines.
            return $"O-{orderId.ToTrimString()}";
        }
        
        /// <summary>
        /// Построение сообщения относящегося к кухонному заказу (KO #{Number}-{id}).
        /// </summary>
        private string BuildKitchenOrderMessage(IKitchenOrder order = null)
        {
            if (order == null) return "";
            // "KO" marks kitchen orders so they are not confused with "O" tags in the same log.
            return $"KO #{order.Number}-{order.Id.ToTrimString()}";
        }
        
        /// <summary>
        /// Построение сообщения относящегося к кухонному заказу (KO-{id}).
        /// </summary>
        private string BuildKitchenOrderIdMessage(Guid orderId)
        {
            return $"KO-{orderId.ToTrimString()}";
        }
    }
}
