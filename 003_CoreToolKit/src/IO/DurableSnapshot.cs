using Newtonsoft.Json;
using System;
using System.IO;

namespace CoreToolKit.IO
{
    /// <summary>
    /// Instantané JSON d'un état, relu et réécrit de façon atomique dans un fichier sous une racine.
    /// Un fichier verrou est tenu tant que l'instance vit, comme le bail de SqliteStateStore.
    /// </summary>
    public sealed class DurableSnapshot<T> : IDisposable where T : class
    {
        private readonly string _path;
        private readonly FileStream _lease;

        public DurableSnapshot(string root, string fileName)
        {
            _path = StoragePathPolicy.Resolve(root, fileName);
            _lease = new FileStream(StoragePathPolicy.Resolve(root, fileName + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        /// <summary>Null quand aucun instantané n'a encore été enregistré ; un fichier illisible lève une exception.</summary>
        public T Load()
        {
            if (!File.Exists(_path)) return null;
            try { return JsonConvert.DeserializeObject<T>(File.ReadAllText(_path)) ?? throw new InvalidDataException("SnapshotInvalid"); }
            catch (JsonException e) { throw new InvalidDataException("SnapshotInvalid", e); }
        }

        public void Save(T value) => Serializer.SerializeJsonAtomic(value, _path);

        public void Dispose() => _lease.Dispose();
    }
}
