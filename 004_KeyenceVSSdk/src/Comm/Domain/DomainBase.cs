/*
 * Forwards request creation, sending and event subscription to an IConnection, stamping each URI
 * with the domain given at construction. When the connection is null, Process, Subscribe and
 * Unsubscribe return Disconnected, and CreateRequest returns null.
 */
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using System;
using System.Collections.Generic;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Domain
{
    internal abstract class DomainBase : IDomain
    {
        private readonly Dictionary<EventSubscribeCondObject, Action<object, CommEventArgs>> EventListener = new Dictionary<EventSubscribeCondObject, Action<object, CommEventArgs>>();
        protected DomainBase(IConnection connection, UriDomain uriDomain)
        {
            Connection = connection;
            UriDomain = uriDomain;
        }
        private UriDomain UriDomain { get; }
        private IConnection Connection { get; }

        /// <summary>
        /// Builds a new URI from the caller's service and path plus this object's domain, so any
        /// domain on the incoming URI is not used.
        /// </summary>
        public CommRequestObject CreateRequest(Method method, UriFull uri)
        {
            UriFull uriFull = new UriFull(UriDomain, uri.UriService, uri.UriPath);
            return Connection?.CreateRequest(method, uriFull) ?? null;
        }

        public CommStatus Process(CommRequestObject request, out CommResponseObject response)
        {
            if (Connection != null)
            {
                return Connection.Process(request, out response);
            }

            // Sets response to null on the disconnected path so the out parameter is assigned
            // before returning.
            response = null;
            return CommStatus.Disconnected;
        }

        public CommStatus Subscribe(UriFull uri, Action<object, EventData> handler)
        {
            UriFull uriFull = new UriFull(UriDomain, uri.UriService, uri.UriPath);
            return Connection?.Subscribe(uriFull, handler) ?? CommStatus.Disconnected;
        }
        /// <summary>
        /// Takes no URI, so the connection has only the handler to identify which subscription to
        /// remove.
        /// </summary>
        public CommStatus Unsubscribe(Action<object, EventData> handler)
        {
            return Connection?.Unsubscribe(handler) ?? CommStatus.Disconnected;
        }
    }
}
