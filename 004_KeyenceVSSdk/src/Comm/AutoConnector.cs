/*
 * Keeps retrying connections to devices in the background until they succeed. Register wraps each
 * request in an entry whose one-shot timer pings the device address, runs the shared
 * ConnectAction, reports each attempt's status to onFound and re-arms itself on failure. Entries
 * still waiting live in _entries. With autoReconnect, a connected entry moves to
 * _connectedEntries, keyed by IP, so that a later session loss can register a fresh entry. Both
 * collections are guarded by _lock, while callbacks and Cancel run outside it, and Unregister
 * stops all entries for an address.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Timers;
using Keyence.VSSdk.Comm.Connection;
using Keyence.VSSdk.Comm.Connection.Data;
using Keyence.VSSdk.Comm.Data;

namespace Keyence.VSSdk.Comm
{
    internal class AutoConnector
    {
        private readonly object _lock = new object();
        /// <summary>
        /// Entries still trying to connect; an entry leaves this list on its first successful
        /// attempt or on Unregister.
        /// </summary>
        private readonly List<AutoConnectEntry> _entries = new List<AutoConnectEntry>();
        /// <summary>
        /// Filled only for autoReconnect entries after they connect; several entries may share one
        /// address, and the address key is dropped once its list becomes empty.
        /// </summary>
        private readonly Dictionary<IPAddress, List<AutoConnectEntry>> _connectedEntries = new Dictionary<IPAddress, List<AutoConnectEntry>>();
        private readonly ConnectAction _connectAction;
        private readonly TimeSpan _interval;
        private readonly TimeSpan _pingTimeout;

        internal AutoConnector(ConnectAction connectAction, TimeSpan interval, TimeSpan pingTimeout)
        {
            _connectAction = connectAction;
            _interval = interval;
            _pingTimeout = pingTimeout;
        }

        internal void Register(ConnectRequest request,
                              Action<NegotiationStatus, ConnectionId> onFound,
                              Action<ConnectionId> onSessionLost = null,
                              bool autoReconnect = false)
        {
            // Declared before the closures so the session-lost lambda can reach the entry that is
            // built further down; the lambda reads the variable when it runs, by which time it has
            // been set.
            AutoConnectEntry capturedEntry = null;
            // Without autoReconnect a successful entry is simply forgotten, and the caller's
            // session-lost callback is passed through unchanged.
            Action<AutoConnectEntry> onSuccess = RemoveEntry;
            Action<ConnectionId> wrappedSessionLost = onSessionLost;
            if (autoReconnect)
            {
                onSuccess = entry =>
                {
                    RemoveEntry(entry);
                    AddConnectedEntry(entry);
                };
                // On a loss the caller is told first. The entry is then dropped from the connected
                // list and, unless Unregister cancelled it, the same request is registered again
                // so a new entry starts polling the device.
                wrappedSessionLost = connectionId =>
                {
                    onSessionLost?.Invoke(connectionId);
                    RemoveConnectedEntry(capturedEntry);
                    if (capturedEntry != null && capturedEntry.IsCancelled)
                    {
                        return;
                    }
                    Register(request, onFound, onSessionLost, autoReconnect: true);
                };
            }

            var entry = new AutoConnectEntry(request, onFound, wrappedSessionLost,
                                             _connectAction, _pingTimeout, _interval,
                                             onSuccess);
            capturedEntry = entry;
            lock (_lock)
            {
                _entries.Add(entry);
            }
            // The first attempt runs on a pool thread, so Register returns without waiting on the
            // ping or the connect.
            System.Threading.Tasks.Task.Run(() => entry.TryConnect());
        }

        private void RemoveEntry(AutoConnectEntry entry)
        {
            lock (_lock)
            {
                _entries.Remove(entry);
            }
        }

        private void AddConnectedEntry(AutoConnectEntry entry)
        {
            lock (_lock)
            {
                if (!_connectedEntries.TryGetValue(entry.Request.IPAddress, out var list))
                {
                    list = new List<AutoConnectEntry>();
                    _connectedEntries[entry.Request.IPAddress] = list;
                }
                list.Add(entry);
            }
        }

        private void RemoveConnectedEntry(AutoConnectEntry entry)
        {
            if (entry == null)
            {
                return;
            }
            lock (_lock)
            {
                if (_connectedEntries.TryGetValue(entry.Request.IPAddress, out var list))
                {
                    list.Remove(entry);
                    if (list.Count == 0)
                    {
                        _connectedEntries.Remove(entry.Request.IPAddress);
                    }
                }
            }
        }

        internal void Unregister(IPAddress ipAddress)
        {
            var toCancel = new List<AutoConnectEntry>();
            lock (_lock)
            {
                // Walks backwards so RemoveAt does not shift entries that have not been visited
                // yet.
                for (int i = _entries.Count - 1; i >= 0; i--)
                {
                    if (_entries[i].Request.IPAddress.Equals(ipAddress))
                    {
                        toCancel.Add(_entries[i]);
                        _entries.RemoveAt(i);
                    }
                }
                // Connected entries are collected too; cancelling them is what stops their
                // session-lost handler from registering again.
                if (_connectedEntries.TryGetValue(ipAddress, out var connectedList))
                {
                    toCancel.AddRange(connectedList);
                    _connectedEntries.Remove(ipAddress);
                }
            }
            // Cancel runs after the lock is released; connections that are already open are not
            // closed here.
            foreach (var entry in toCancel)
            {
                entry.Cancel();
            }
        }

        /// <summary>
        /// Holds one request's retry loop: TryConnect is first called by Register and afterwards by
        /// the timer, and each failure re-arms the one-shot timer for another attempt after the
        /// interval.
        /// </summary>
        private class AutoConnectEntry
        {
            private readonly Action<NegotiationStatus, ConnectionId> _onFound;
            private readonly ConnectAction _connectAction;
            private readonly TimeSpan _pingTimeout;
            private readonly TimeSpan _interval;
            private readonly Action<AutoConnectEntry> _onSuccess;
            /// <summary>
            /// AutoReset is false, so each Start produces a single tick.
            /// </summary>
            private readonly Timer _timer;
            /// <summary>
            /// 0 when idle and 1 while an attempt runs; it is changed only through Interlocked.
            /// </summary>
            private int _connectingFlag;
            private volatile bool _cancelled;

            internal ConnectRequest Request { get; }
            internal Action<ConnectionId> OnSessionLost { get; }
            internal bool IsCancelled => _cancelled;

            internal AutoConnectEntry(ConnectRequest request,
                                     Action<NegotiationStatus, ConnectionId> onFound,
                                     Action<ConnectionId> onSessionLost,
                                     ConnectAction connectAction,
                                     TimeSpan pingTimeout,
                                     TimeSpan interval,
                                     Action<AutoConnectEntry> onSuccess)
            {
                Request          = request;
                _onFound         = onFound;
                OnSessionLost    = onSessionLost;
                _connectAction   = connectAction;
                _pingTimeout     = pingTimeout;
                _interval        = interval;
                _onSuccess       = onSuccess;
                _timer           = new Timer();
                _timer.AutoReset = false;
                _timer.Elapsed  += OnTimerElapsed;
            }

            /// <summary>
            /// Sets the flag before stopping the timer so that a running or later TryConnect does
            /// not schedule another attempt.
            /// </summary>
            internal void Cancel()
            {
                _cancelled = true;
                try
                {
                    _timer.Stop();
                    _timer.Dispose();
                }
                catch (ObjectDisposedException)
                {
                    // タイマースレッドが先に Dispose 済みの場合は無視
                }
            }

            internal void StartTimer(TimeSpan interval)
            {
                if (_cancelled) return;
                _timer.Interval = interval.TotalMilliseconds;
                _timer.Start();
            }

            private void OnTimerElapsed(object sender, ElapsedEventArgs e)
            {
                TryConnect();
            }

            internal void TryConnect()
            {
                if (_cancelled) return;

                // If another thread is already attempting, for example a timer tick overlapping
                // the first Task.Run call, this call backs off and schedules a later try instead
                // of connecting twice.
                if (!TryLockConnecting())
                {
                    StartTimer(_interval);
                    return;
                }

                try
                {
                    // Checked again after taking the flag because Cancel may have run in between.
                    if (_cancelled) return;

                    // A device that does not answer the ping is retried after the interval without
                    // calling the connect action.
                    if (!TryPing(Request.IPAddress))
                    {
                        StartTimer(_interval);
                        return;
                    }

                    var status = _connectAction.Execute(Request, out ConnectionId id, OnSessionLost);
                    // The caller sees the status of every attempt that reaches the connect action,
                    // failures included.
                    _onFound(status, id);

                    if (!status.IsSuccess())
                    {
                        StartTimer(_interval);
                        return;
                    }

                    // The timer is no longer needed after success; _onSuccess then removes this
                    // entry from the pending list or moves it to the connected list.
                    _timer.Stop();
                    _timer.Dispose();
                    _onSuccess(this);
                }
                finally
                {
                    // Released on every exit path, including the early returns inside the try.
                    UnlockConnecting();
                }
            }

            private bool TryLockConnecting()
            {
                // Returns true only for the caller that switched the flag from 0 to 1.
                return System.Threading.Interlocked.CompareExchange(ref _connectingFlag, 1, 0) == 0;
            }

            private void UnlockConnecting()
            {
                System.Threading.Interlocked.Exchange(ref _connectingFlag, 0);
            }

            private bool TryPing(IPAddress ipAddress)
            {
                // Any exception from Ping counts as unreachable and leads to a retry.
                try
                {
                    using (var ping = new Ping())
                    {
                        // The timeout is truncated to whole milliseconds, so the 3 second default
                        // becomes 3000.
                        var reply = ping.Send(ipAddress, (int)_pingTimeout.TotalMilliseconds);
                        return reply.Status == IPStatus.Success;
                    }
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
