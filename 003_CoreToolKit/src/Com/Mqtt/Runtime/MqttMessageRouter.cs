using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CoreToolKit.Com.Mqtt.Abstractions;

namespace CoreToolKit.Com.Mqtt.Runtime
{
    /// <summary>
    /// Coordinates the registration and routing of incoming MQTT messages to matching subscription handlers.
    /// </summary>
    public sealed class MqttMessageRouter : IMqttMessageRouter
    {
        // Map of topic filter patterns to handler collections
        private readonly ConcurrentDictionary<string, HashSet<Func<MqttReceivedMessage, CancellationToken, Task>>> _routes
            = new ConcurrentDictionary<string, HashSet<Func<MqttReceivedMessage, CancellationToken, Task>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Registers an asynchronous handler delegate for a specific topic filter.
        /// </summary>
        /// <param name="topicFilter">The MQTT topic wildcard pattern to match.</param>
        /// <param name="handler">The asynchronous delegate executed when a matching message arrives.</param>
        public void Register(string topicFilter, Func<MqttReceivedMessage, CancellationToken, Task> handler)
        {
            if (string.IsNullOrWhiteSpace(topicFilter))
                throw new ArgumentException("Topic filter is required.", nameof(topicFilter));

            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // AddOrUpdate may run the update delegate more than once under contention. Adding to a
            // set is idempotent, so a retry is harmless. The lock is needed because HashSet is not
            // thread-safe. Registering the same delegate twice stores it once.
            _routes.AddOrUpdate(
                topicFilter,
                _ => new HashSet<Func<MqttReceivedMessage, CancellationToken, Task>> { handler },
                (_, existing) =>
                {
                    lock (existing)
                    {
                        existing.Add(handler);
                        return existing;
                    }
                });
        }

        /// <summary>
        /// Unregisters a previously registered handler delegate from a topic filter.
        /// </summary>
        /// <param name="topicFilter">The MQTT topic wildcard pattern.</param>
        /// <param name="handler">The delegate handler to remove.</param>
        public void Unregister(string topicFilter, Func<MqttReceivedMessage, CancellationToken, Task> handler)
        {
            if (string.IsNullOrWhiteSpace(topicFilter))
                throw new ArgumentException("Topic filter is required.", nameof(topicFilter));

            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            // An unknown filter does nothing. A set emptied by removals stays in the dictionary
            // and simply matches nothing.
            if (_routes.TryGetValue(topicFilter, out var handlers))
            {
                lock (handlers)
                {
                    handlers.Remove(handler);
                }
            }
        }

        /// <summary>
        /// Dispatches an inbound message to all handlers registered under matching MQTT wildcard patterns.
        /// </summary>
        /// <param name="message">The received MQTT message instance.</param>
        /// <param name="ct">The cancellation token driving execution continuity.</param>
        public async Task RouteAsync(MqttReceivedMessage message, CancellationToken ct)
        {
            // Handlers are gathered into an array before any of them runs. A delegate registered
            // under two matching filters runs once for each filter. For example, "a/#" and "a/+"
            // both match "a/b".
            var targetHandlers = _routes
                .Where(route => IsMatch(route.Key, message.Topic))
                .SelectMany(route =>
                {
                    lock (route.Value)
                    {
                        return route.Value.ToArray();
                    }
                })
                .ToArray();

            // Handlers run one after another. An exception from one propagates and skips the rest.
            // Cancellation is checked before each handler starts.
            foreach (var handler in targetHandlers)
            {
                ct.ThrowIfCancellationRequested();
                await handler(message, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Filter and topic are compared level by level, ignoring case like the dictionary keys.
        /// "+" matches exactly one level, so "a/+/c" matches "a/b/c". A trailing "#" matches any
        /// remaining levels, including none, so "a/#" matches "a" and "a/b/c". A "#" anywhere else
        /// never matches.
        /// </summary>
        private static bool IsMatch(string filter, string topic)
        {
            var filterParts = filter.Split('/');
            var topicParts = topic.Split('/');

            for (var i = 0; i < filterParts.Length; i++)
            {
                var filterPart = filterParts[i];

                if (filterPart == "#")
                    return i == filterParts.Length - 1;

                if (i >= topicParts.Length)
                    return false;

                if (filterPart != "+" &&
                    !string.Equals(filterPart, topicParts[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            // Without a trailing "#" the level counts must be equal, so "a/b" does not match
            // "a/b/c" and "a/b/c" does not match "a/b".
            return filterParts.Length == topicParts.Length;
        }
    }
}
