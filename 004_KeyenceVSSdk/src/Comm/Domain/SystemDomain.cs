/*
 * Lets several callbacks share one edit-monitoring event subscription on the system server.
 * Callbacks are kept in a list, OnEditMonitoring passes each event body to every one of them, and
 * the subscription is dropped once the list becomes empty.
 */
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Uri;
using System;
using System.Collections.Generic;

namespace Keyence.VSSdk.Comm.Domain
{
    internal class SystemDomain : DomainBase
    {
        /// <summary>
        /// Callbacks run in the order they were added, and the same callback can appear more than
        /// once.
        /// </summary>
        private List<Action<string>> EditMonitoringEventSubscriberList = new List<Action<string>>();

        internal SystemDomain(IConnection connection) : base(connection, UriDomain.System)
        {
        }

        public void SubscribeEditMonitoringEvent(Action<string> callback)
        {
            UriService uriService = UriService.From(ServiceIdentifier.SystemServer);
            UriPath uriPath = new UriPath("event/edit/monitoring");
            UriFull uri = new UriFull(uriService, uriPath);

            EditMonitoringEventSubscriberList.Add(callback);
            // OnEditMonitoring is subscribed again on every call, not only for the first callback.
            Subscribe(uri, OnEditMonitoring);
        }
        public void UnsubscribeEditMonitoringEvent(Action<string> callback)
        {
            EditMonitoringEventSubscriberList.Remove(callback);
            // Unsubscribes only when the list is empty after removal; removing a callback that was
            // never added still unsubscribes if the list is already empty.
            if (EditMonitoringEventSubscriberList.Count == 0)
            {
                Unsubscribe(OnEditMonitoring);
            }
        }

        private void OnEditMonitoring(object sender, EventData e)
        {
            // Each registered callback receives the event's Body string.
            EditMonitoringEventSubscriberList.ForEach(s => s.Invoke(e.Body));
        }
    }
}
