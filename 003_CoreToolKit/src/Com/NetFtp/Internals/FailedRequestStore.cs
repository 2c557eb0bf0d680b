/*
 * Keeps failed transfer requests in a list under one lock and rewrites the whole JSON file after
 * each change; the constructor reads that file back through the registry. A request survives a
 * restart only as a registry key plus string property values.
 */
using CoreToolKit.Com.NetFtp.Logging;
using CoreToolKit.Com.NetFtp.Requests;
using CoreToolKit.IO;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace CoreToolKit.Com.NetFtp.Internals
{
    /// <summary>
    /// Failed requests, kept in memory and written to a JSON file as registry key plus the string
    /// form of each writable property, so that they survive a restart.
    /// </summary>
    internal sealed class FailedRequestStore
    {
        /// <summary>
        /// Persisted shape of one request: its registry key, and each stored property name mapped
        /// to an invariant-culture string, with null kept as null.
        /// </summary>
        private sealed class StoredRequest
        {
            public String Key { get; set; }
            public Dictionary<String, String> Properties { get; set; }
        }

        private readonly String _path;
        private readonly IRequestRegistry _registry;
        private readonly ILogger _logger;
        private readonly List<ITransferRequest> _requests = new List<ITransferRequest>();
        /// <summary>
        /// Guards _requests. Save runs inside the lock, so two changes can't write the file at
        /// once. Load runs in the constructor without the lock, before the instance is shared.
        /// </summary>
        private readonly Object _sync = new Object();

        public FailedRequestStore(String path, IRequestRegistry registry, ILogger logger)
        {
            _path = path;
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
            _logger = logger;
            Load();
        }

        public void Add(ITransferRequest request)
        {
            lock (_sync)
            {
                _requests.Add(request);
                Save();
            }
        }

        public void Remove(Func<ITransferRequest, Boolean> predicate)
        {
            lock (_sync)
            {
                // The file is rewritten only when at least one request was removed. The predicate
                // must not be null.
                if (_requests.RemoveAll(r => predicate(r)) > 0)
                    Save();
            }
        }

        public IReadOnlyCollection<ITransferRequest> Snapshot()
        {
            lock (_sync)
            {
                // Returns a copied array, so callers can enumerate it while other threads add or
                // remove requests.
                return _requests.ToArray();
            }
        }

        private void Load()
        {
            if (String.IsNullOrWhiteSpace(_path) || !File.Exists(_path))
                return;

            List<StoredRequest> stored = Serializer.DeserializeJson<List<StoredRequest>>(File.ReadAllText(_path));
            // A null deserialization result counts as an empty list. An entry that Create rejects
            // is logged and dropped, and it disappears from the file at the next Save.
            foreach (StoredRequest entry in stored ?? new List<StoredRequest>())
            {
                try
                {
                    _requests.Add(_registry.Create(entry.Key, entry.Properties?.ToDictionary(p => p.Key, p => (Object?)p.Value)));
                }
                catch (Exception ex)
                {
                    _logger?.Error($"Requête en échec illisible : {entry.Key}", ex);
                }
            }
        }

        private void Save()
        {
            if (String.IsNullOrWhiteSpace(_path))
                return;

            List<StoredRequest> stored = new List<StoredRequest>();
            foreach (ITransferRequest request in _requests)
            {
                // An unregistered type stays in memory but is left out of the file, so it is lost
                // on restart.
                if (!_registry.TryGetKey(request.GetType(), out String key))
                {
                    _logger?.Warn($"[{request.Id}] Type non enregistré, requête gardée en mémoire seulement.");
                    continue;
                }

                // Only readable, writable, non-indexed properties are kept. An int 3 becomes "3"
                // and a TimeSpan of 5 seconds becomes "00:00:05"; converting back is left to the
                // registry's Create.
                stored.Add(new StoredRequest
                {
                    Key = key,
                    Properties = request.GetType().GetRuntimeProperties()
                        .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                        .ToDictionary(p => p.Name, p => p.GetValue(request) is Object value ? Convert.ToString(value, CultureInfo.InvariantCulture) : null)
                });
            }

            Serializer.SerializeJsonAtomic(stored, _path);
        }
    }
}
