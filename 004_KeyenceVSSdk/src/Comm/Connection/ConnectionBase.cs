/*
 * Base for connections that share one marshal object. It performs the authenticated connect and
 * disconnect, builds requests and event subscriptions with the URI scheme each subclass supplies,
 * and routes raised events and session loss back to this instance. Events and session loss arrive
 * only when the marshal object is the concrete CommMarshalObject, through handlers attached in the
 * constructor and removed by Detach. The pool installs the session-lost handler only after a
 * successful Connect, so the marshal callback is registered with the final connection index.
 */
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;
using Keyence.VSSdk.Comm.Uri;
using System;
using System.Collections.Generic;
using VisionApiDotNet;

namespace Keyence.VSSdk.Comm.Connection
{
    abstract class ConnectionBase : IConnection
    {
        protected ICommMarshalObject _commMarshalObject;
        protected ConnectRequest _connectRequest;
        private Action<ConnectionId> _onSessionLost;

        protected abstract UriScheme UriScheme();

        protected NegotiationStatus _negotiationStatus = NegotiationStatus.InternalError;
        protected ConnectionId _connectionId = ConnectionId.Invalid;

        /// <summary>
        /// Maps each subscription condition to its handler. It is guarded by locking the dictionary
        /// itself, because EventRaised may run alongside Subscribe and Unsubscribe.
        /// </summary>
        private readonly Dictionary<EventSubscribeCondObject, Action<object, EventData>> EventListener
            = new Dictionary<EventSubscribeCondObject, Action<object, EventData>>();

        public ConnectionBase(ICommMarshalObject commMarshalObject)
        {
            _commMarshalObject = commMarshalObject;
            if (_commMarshalObject is CommMarshalObject commMarshalObjectImpl)
            {
                commMarshalObjectImpl.EventRaised += EventRaised;
                commMarshalObjectImpl.SessionLostRaised += OnSessionLostRaised;
            }
        }

        public NegotiationStatus Connect(ConnectRequest connectRequest, ConnectionId connectionId)
        {
            var connectParam = connectRequest.ToConnectParam(connectionId);
            ConnectResult r = _commMarshalObject.ConnectAuth(connectParam);
            // The status is recorded even on failure, but the request and id are kept only on
            // success, so after a failed attempt Disconnect has nothing to send.
            _negotiationStatus = (NegotiationStatus)r.Result;
            if (_negotiationStatus.IsSuccess())
            {
                _connectRequest = connectRequest;
                _connectionId = connectionId;
            }
            return _negotiationStatus;
        }

        public void Disconnect()
        {
            // Handlers are removed first, so no event or session-loss notice reaches this instance
            // while or after it disconnects.
            Detach();
            if (_connectRequest != null)
            {
                var connectParam = _connectRequest.ToConnectParam(_connectionId);
                _commMarshalObject.Disconnect(connectParam);
            }
        }

        public CommRequestObject CreateRequest(Method method, UriFull uri)
        {
            // Only the scheme is replaced, and the domain, service and path come from the caller's
            // URI; for example, VisionEngineConnection turns any scheme into InterDomain.
            var modifiedUri = new UriFull(UriScheme(), uri.UriDomain, uri.UriService, uri.UriPath);
            return new CommRequestObject
            {
                Header = new CommRequestHeaderObject
                {
                    ClientType = ClientType.USER_INTERFACE,
                    Method = method.ToCommMethod(),
                    Uri = modifiedUri.ToString(),
                    ContentType = ContentType.JSON,
                    Agent = $"domainLocal://lite_comm/{_connectionId.Value}"
                },
                Body = new CommRequestBodyObject
                {
                    JSON = "",
                    Binary = null
                }
            };
        }

        public CommStatus Process(CommRequestObject request, out CommResponseObject response)
        {
            return (CommStatus)_commMarshalObject.Process(request, out response);
        }

        EventSubscribeCondObject CreateEventObject(UriFull uri)
        {
            var modifiedUri = new UriFull(UriScheme(), uri.UriDomain, uri.UriService, uri.UriPath);
            return new EventSubscribeCondObject
            {
                TargetURI = modifiedUri.ToString()
            };
        }

        public CommStatus Subscribe(EventSubscribeCondObject targetEvent)
        {
            return (CommStatus)_commMarshalObject.SubscribeToEvent(targetEvent);
        }

        public CommStatus Subscribe(UriFull uri, Action<object, EventData> handler)
        {
            var cond = CreateEventObject(uri);
            lock (EventListener)
            {
                // The handler is stored before the marshal subscription is made, so an event
                // raised right after subscribing finds it. If an equal condition is already
                // stored, Add throws and no subscription is made.
                EventListener.Add(cond, handler);
            }
            return (CommStatus)_commMarshalObject.SubscribeToEvent(cond);
        }

        public CommStatus Unsubscribe(Action<object, EventData> handler)
        {
            // Finds the first condition whose handler delegate equals the given one. A handler
            // that was never subscribed returns NotFound without calling the marshal object.
            EventSubscribeCondObject cond = null;
            lock (EventListener)
            {
                foreach (var pair in EventListener)
                {
                    if (pair.Value == handler)
                    {
                        cond = pair.Key;
                        break;
                    }
                }

                if (cond == null)
                {
                    return CommStatus.NotFound;
                }

                EventListener.Remove(cond);
            }

            // The marshal call runs outside the lock, after the entry is gone, so events for this
            // condition are already being dropped.
            return (CommStatus)_commMarshalObject.UnsubscribeToEvent(cond);
        }

        internal ConnectRequest ConnectRequest
        {
            get
            {
                return _connectRequest;
            }
        }

        /// <summary>
        /// The handler is kept even when null, but the marshal callback is registered only for a
        /// non-null handler, using the id stored by a successful Connect.
        /// </summary>
        internal void SetSessionLostHandler(Action<ConnectionId> handler)
        {
            _onSessionLost = handler;
            if (handler != null)
            {
                if (_commMarshalObject is CommMarshalObject commMarshalObjectImpl)
                {
                    commMarshalObjectImpl.SetSessionLostCallback(_connectionId.Value);
                }
            }
        }

        private void EventRaised(object sender, CommEventArgs e)
        {
            lock (EventListener)
            {
                // Events whose condition has no registered handler are dropped, and a matching
                // handler runs while the lock is held.
                if (EventListener.ContainsKey(e.Cond))
                {
                    var eventData = new EventData
                    (
                        e.Data
                    );
                    EventListener[e.Cond].Invoke(sender, eventData);
                }
            }
        }

        private void OnSessionLostRaised(object sender, ConnectionLostEventArgs e)
        {
            // Only notices whose index matches this connection's id are handled, and handlers are
            // detached before the callback so no further notices reach it.
            if (e.ConnectionIndex == _connectionId.Value)
            {
                Detach();
                _onSessionLost?.Invoke(_connectionId);
            }
        }

        /// <summary>
        /// A closed or lost connection stops listening, so a later connection that reuses its
        /// index does not hand it its events or its session loss.
        /// </summary>
        private void Detach()
        {
            if (_commMarshalObject is CommMarshalObject commMarshalObjectImpl)
            {
                commMarshalObjectImpl.EventRaised -= EventRaised;
                commMarshalObjectImpl.SessionLostRaised -= OnSessionLostRaised;
            }
        }
    }
}
