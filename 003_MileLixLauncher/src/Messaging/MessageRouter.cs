/*
 * Routes JSON strings from the web UI to handlers chosen by each message's "type" field, matched
 * case-insensitively. Handlers are registered first, then RouteMessage parses each message, finds
 * the handler and passes it the "payload" object. Failures are never thrown to the caller: they
 * show up as a false return, trace output and the optional OnRoutingError callback.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace MileLix.Launcher.Messaging
{
    /// <summary>
    /// Dispatches JSON messages from the web UI to handlers registered by message type.
    /// </summary>
    public class MessageRouter
    {
        private readonly Dictionary<string, Action<JObject>> _handlers =
            new Dictionary<string, Action<JObject>>(StringComparer.OrdinalIgnoreCase);

        public Action<string> OnRoutingError { get; set; }

        public void RegisterHandler(string messageType, Action<JObject> handler)
        {
            if (string.IsNullOrEmpty(messageType))
                throw new ArgumentNullException(nameof(messageType));
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // Registering a type again replaces its earlier handler, so "Save" and "save" share
            // one slot.
            _handlers[messageType] = handler;
        }

        public bool RouteMessage(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return false;

            try
            {
                var message = JObject.Parse(json);
                string messageType = message.Value<string>("type");
                if (string.IsNullOrEmpty(messageType))
                    return false;

                if (_handlers.TryGetValue(messageType, out var handler))
                {
                    // A missing or non-object payload becomes an empty JObject, so handlers never
                    // receive null.
                    var payload = message["payload"] as JObject ?? new JObject();
                    handler(payload);
                    return true;
                }

                Trace.TraceWarning($"[MessageRouter] No handler for message type: {messageType}");
                return false;
            }
            catch (Exception ex)
            {
                Trace.TraceError($"[MessageRouter] Error routing message: {ex}");
                OnRoutingError?.Invoke($"Message routing error: {ex.Message}");
                return false;
            }
        }

        public bool HasHandler(string messageType) => _handlers.ContainsKey(messageType);
    }
}
