/*
 * Builds a flat list of browsable rows from the public static OpcItem properties of a type,
 * walking each item's Value type by reflection into nested properties and list elements within a
 * depth limit and an entry budget. Refresh builds the rows for a new notification generation, ends
 * the previous generation, then subscribes the new one and refills the observable collection.
 * ValueChanged events are handled under a lock: the changed items are collected in a pending set
 * and flushed once through a background-priority dispatcher callback. That callback refreshes only
 * rows of the generation that is still current. Every public member checks that it runs on the
 * dispatcher thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using CoreToolKit.Com.OpcUa;
using static CoreToolKit.Com.OpcUa.OpcUaClient;

namespace Valrolor.BaseViews.OpcUa;

/// <summary>Expose les variables OPC UA déclarées par une classe statique publique.</summary>
/// <remarks>The dispatcher is the sole UI affinity boundary. Source value notifications switch into
/// its thread before changing observable rows.</remarks>
public sealed class OpcUaVariableBrowserViewModel : IDisposable
{
    private const int DefaultDepthLimit = 8;
    private const int MaximumExplorationDepth = 32;
    private const int DefaultMaximumEntries = 4096;
    private const int MaximumMaximumEntries = 65536;
    /// <summary>
    /// Visit budget per exploration is maximumEntries times this, e.g. 4096 × 16 = 65536 visits by
    /// default, which also bounds reflection work on types with many non-leaf properties.
    /// </summary>
    private const int MaximumVisitsPerEntry = 16;

    /// <summary>
    /// Mutated only by Refresh and Dispose, both on the dispatcher thread.
    /// </summary>
    private readonly ObservableCollection<OpcUaVariableEntry> variables = [];
    private readonly Type sourceType;
    private readonly Dispatcher dispatcher;
    private readonly Func<OpcItem, bool>? canWrite;
    /// <summary>
    /// Guards currentGeneration and each generation's PendingItems and DispatchPending, which event
    /// threads and the dispatcher share.
    /// </summary>
    private readonly object notificationGate = new();
    private int explorationDepthLimit = DefaultDepthLimit;
    /// <summary>
    /// Null after Suspend or Dispose; compared by reference to drop notifications and write checks
    /// from older generations.
    /// </summary>
    private NotificationGeneration? currentGeneration;
    private int maximumEntries = DefaultMaximumEntries;
    private bool disposed;

    /// <summary>Variables visibles du navigateur.</summary>
    public ReadOnlyObservableCollection<OpcUaVariableEntry> Variables { get; }

    /// <summary>Profondeur maximale appliquée, en segments de propriété et d’index, sous chaque OpcItem racine.</summary>
    public int ExplorationDepthLimit
    {
        get => explorationDepthLimit;
        set
        {
            dispatcher.VerifyAccess();
            // Takes effect at the next Refresh. With 0, each root becomes a single row right away.
            if (value is < 0 or > MaximumExplorationDepth)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            explorationDepthLimit = value;
        }
    }

    /// <summary>Nombre maximal de variables publiées par exploration.</summary>
    public int MaximumEntries
    {
        get => maximumEntries;
        set
        {
            dispatcher.VerifyAccess();
            if (value is < 1 or > MaximumMaximumEntries)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            maximumEntries = value;
        }
    }

    /// <summary>
    /// Crée un contrôleur d’une classe statique contenant des propriétés <c>OpcItem</c>.
    /// </summary>
    /// <param name="sourceType">Classe inspectée ; seules ses propriétés publiques statiques sont lues.</param>
    /// <param name="dispatcher">Dispatcher propriétaire de la collection observable.</param>
    /// <param name="canWrite">
    /// Fournisseur optionnel du droit d’écriture d’un OpcItem.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="sourceType"/> ou <paramref name="dispatcher"/> est nul.</exception>
    public OpcUaVariableBrowserViewModel(Type sourceType, Dispatcher dispatcher, Func<OpcItem, bool>? canWrite = null)
    {
        this.sourceType = sourceType ?? throw new ArgumentNullException(nameof(sourceType));
        this.dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        this.canWrite = canWrite;
        Variables = new ReadOnlyObservableCollection<OpcUaVariableEntry>(variables);
    }

    /// <summary>
    /// Reconstruit les entrées depuis l’état courant du modèle.
    /// </summary>
    /// <exception cref="InvalidOperationException">Le ViewModel a été disposé.</exception>
    public void Refresh()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            throw new ObjectDisposedException(nameof(OpcUaVariableBrowserViewModel));
        }

        // Rows are built before the old generation ends, and they are not writable yet because
        // their write check requires this generation to be current.
        var replacement = new NotificationGeneration(this);
        var entries = EnumerateEntries(replacement);
        EndCurrentGeneration();
        StartGeneration(replacement, entries);

        // The collection is refilled only after the new generation is subscribed and current.
        variables.Clear();
        foreach (var entry in entries) { variables.Add(entry); }
    }

    /// <summary>Désabonne un ViewModel mis hors écran sans vider ses entrées.</summary>
    public void Suspend()
    {
        dispatcher.VerifyAccess();
        // Rows stay visible, but their write check now fails and no value updates reach them until
        // the next Refresh.
        EndCurrentGeneration();
    }

    /// <summary>
    /// Désabonne les variables, vide l’arbre et marque l’instance comme détruite.
    /// </summary>
    public void Dispose()
    {
        dispatcher.VerifyAccess();
        if (disposed)
        {
            return;
        }

        // Set first so Dispose is idempotent and a later Refresh throws.
        disposed = true;
        EndCurrentGeneration();
        variables.Clear();
    }

    private List<OpcUaVariableEntry> EnumerateEntries(NotificationGeneration generation)
    {
        // A fresh budget for each Refresh, read from the current limits.
        var traversal = new Exploration(MaximumEntries, ExplorationDepthLimit);

        foreach (var property in sourceType.GetProperties(BindingFlags.Public | BindingFlags.Static))
        {
            // Each static property costs one visit, even one that is skipped.
            if (!traversal.TryVisit())
            {
                break;
            }

            // Lets a failing root roll back only the rows it added itself.
            var previousCount = traversal.Entries.Count;
            try
            {
                // Skips non-public getters, indexers and values that are not OpcItem instances,
                // including null. A throwing getter is caught below.
                if (property.GetMethod?.IsPublic != true || property.GetIndexParameters().Length != 0 ||
                    property.GetValue(null) is not OpcItem item)
                {
                    continue;
                }

                var itemType = item.GetType();
                // Prefers a Value property declared on the runtime type itself, else the first
                // public instance Value whose type is not PropertyInfo.
                var valueProperty = itemType.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly) ??
                    itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(static p => p.Name == "Value" && p.PropertyType != typeof(PropertyInfo));
                if (valueProperty?.GetMethod?.IsPublic != true)
                {
                    continue;
                }

                // Write check: this generation must be current both before and after the optional
                // callback, the callback must return true (no callback means read-only), and the
                // static property must still return this same instance.
                var itemRoot = new EntryRoot(item, valueProperty, () =>
                    ReferenceEquals(currentGeneration, generation) &&
                    canWrite?.Invoke(item) == true &&
                    ReferenceEquals(currentGeneration, generation) &&
                    ReferenceEquals(property.GetValue(null), item));

                // The root starts with the static property name, an empty path and depth 0.
                ExpandProperty(traversal, itemRoot, property.Name, valueProperty.PropertyType, [], 0);
            }
            catch (Exception ex)
            {
                // Drops this root's partial rows and logs only the exception type name.
                traversal.Entries.RemoveRange(previousCount, traversal.Entries.Count - previousCount);
                Trace.TraceWarning("Exploration OPC UA impossible pour {0} ({1}).", property.Name, ex.GetType().Name);
            }
        }

        return traversal.Entries;
    }

    private void ExpandProperty(Exploration traversal, EntryRoot root, string name, Type type, OpcPathSegment[] path, int depth)
    {
        // Every node consumes a visit, leaves included.
        if (!traversal.TryVisit())
        {
            return;
        }

        // A leaf type gives a row that may be writable. A non-leaf type at the depth limit gives
        // one read-only row for its whole subtree.
        var canWrite = OpcUaVariableEntry.IsLeafType(type);
        if (canWrite || depth >= traversal.DepthLimit)
        {
            traversal.Entries.Add(new OpcUaVariableEntry(name, root.Item, root.ValueProperty, path, type,
                canWrite, dispatcher, root.CanWrite));
            return;
        }

        if (IsCollectionType(type))
        {
            ExpandCollection(traversal, root, name, type, path, depth + 1);
            return;
        }

        foreach (var child in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Checks the budget without consuming it, because the recursive call consumes its own
            // visit.
            if (!traversal.CanVisit)
            {
                break;
            }

            if (child.GetMethod?.IsPublic != true || child.GetIndexParameters().Length != 0)
            {
                // Skipped properties still consume a visit, so unusable members count toward the
                // budget.
                _ = traversal.TryVisit();
                continue;
            }

            // Append copies the array, so sibling paths never share storage.
            var childPath = Append(path, new OpcPathSegment(child));
            ExpandProperty(traversal, root, name + '.' + child.Name, child.PropertyType, childPath, depth + 1);
        }
    }

    private void ExpandCollection(Exploration traversal, EntryRoot root, string name, Type type, OpcPathSegment[] path, int depth)
    {
        // Depth was already raised by the caller, so an index segment costs two levels. With limit
        // 8, a list reached at depth 6 expands here at depth 7, and its elements are explored at
        // depth 8, so each element becomes a single row.
        if (depth >= traversal.DepthLimit)
        {
            traversal.Entries.Add(new OpcUaVariableEntry(name, root.Item, root.ValueProperty, path, type,
                false, dispatcher, root.CanWrite));
            return;
        }

        // The count is read from the live value at Refresh time. Only zero-based one-dimensional
        // arrays and IList give elements. Null values, other arrays and other enumerables give 0
        // rows, and later size changes appear only after the next Refresh.
        var count = OpcUaVariableEntry.ReadPath(root.ValueProperty.GetValue(root.Item), path) switch
        {
            Array { Rank: 1 } array when array.GetLowerBound(0) == 0 => array.Length,
            Array => 0,
            System.Collections.IList list => list.Count,
            _ => 0
        };

        var elementType = OpcUaVariableEntry.GetElementType(type);
        for (var index = 0; index < count && traversal.CanVisit; index++)
        {
            var childPath = Append(path, new OpcPathSegment(index));
            ExpandProperty(traversal, root, $"{name}[{index}]", elementType, childPath, depth + 1);
        }
    }

    /// <summary>
    /// Generic enumerables that are not IList are treated as collections here but yield no element
    /// rows.
    /// </summary>
    private static bool IsCollectionType(Type type) =>
        type.IsArray ||
        typeof(System.Collections.IList).IsAssignableFrom(type) ||
        (type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type));

    private static OpcPathSegment[] Append(OpcPathSegment[] path, OpcPathSegment segment)
    {
        var extended = new OpcPathSegment[path.Length + 1];
        path.CopyTo(extended, 0);
        extended[path.Length] = segment;
        return extended;
    }

    /// <summary>
    /// Groups rows by item reference, so roots that share one OpcItem share one subscription.
    /// </summary>
    private void StartGeneration(NotificationGeneration generation, List<OpcUaVariableEntry> entries)
    {
        foreach (var entry in entries)
        {
            if (!generation.Entries.TryGetValue(entry.Item, out var itemEntries))
            {
                itemEntries = [];
                generation.Entries.Add(entry.Item, itemEntries);
            }
            itemEntries.Add(entry);
        }

        // The generation becomes current before the handlers are attached, so an event raised
        // right after subscription passes the generation check.
        lock (notificationGate)
        {
            currentGeneration = generation;
        }

        foreach (var item in generation.Entries.Keys)
        {
            item.ValueChanged += generation.OnValueChanged;
        }
    }

    private void EndCurrentGeneration()
    {
        NotificationGeneration? generation;
        lock (notificationGate)
        {
            generation = currentGeneration;
            currentGeneration = null;
            // Clearing under the lock makes any queued PublishChanges for this generation return
            // early.
            generation?.PendingItems.Clear();
        }

        if (generation is null)
        {
            return;
        }

        foreach (var pair in generation.Entries)
        {
            pair.Key.ValueChanged -= generation.OnValueChanged;
            foreach (var entry in pair.Value)
            {
                // The rows' write check now returns false, so each row is told to re-evaluate its
                // permission.
                entry.NotifyPermissionChanged();
            }
        }
    }

    private void OnValueChanged(NotificationGeneration source, object? sender)
    {
        if (sender is not OpcItem item || dispatcher.HasShutdownStarted)
        {
            return;
        }

        lock (notificationGate)
        {
            if (!ReferenceEquals(currentGeneration, source) || !source.Entries.ContainsKey(item))
            {
                return;
            }

            // The set merges repeated changes of one item. DispatchPending keeps at most one
            // queued callback per generation until it runs.
            source.PendingItems.Add(item);
            if (source.DispatchPending)
            {
                return;
            }
            source.DispatchPending = true;
        }

        try
        {
            dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => PublishChanges(source)));
        }
        catch (InvalidOperationException) when (dispatcher.HasShutdownStarted)
        {
        }
    }

    private void PublishChanges(NotificationGeneration source)
    {
        OpcItem[] items;
        lock (notificationGate)
        {
            if (!ReferenceEquals(currentGeneration, source))
            {
                return;
            }

            // Snapshot and reset under the lock, so changes arriving while rows refresh queue a
            // new callback.
            items = source.PendingItems.ToArray();
            source.PendingItems.Clear();
            source.DispatchPending = false;
        }

        foreach (var item in items)
        {
            foreach (var entry in source.Entries[item])
            {
                // Read without the lock because generations only change on this dispatcher thread.
                // Stops once this generation has been ended.
                if (!ReferenceEquals(currentGeneration, source))
                {
                    return;
                }
                entry.RefreshFromSource();
            }
        }
    }

    private sealed class Exploration(int maximumEntries, int depthLimit)
    {
        private int remainingVisits = maximumEntries * MaximumVisitsPerEntry;

        public int DepthLimit { get; } = depthLimit;

        /// <summary>
        /// Exploration stops when either the entry count or the visit budget is exhausted.
        /// </summary>
        public bool CanVisit => Entries.Count < maximumEntries && remainingVisits > 0;
        public List<OpcUaVariableEntry> Entries { get; } = [];

        public bool TryVisit()
        {
            if (!CanVisit)
            {
                return false;
            }

            remainingVisits--;
            return true;
        }
    }

    /// <summary>
    /// Reference identity keeps distinct items apart even if OpcItem overrides Equals.
    /// </summary>
    private sealed class ItemReferenceComparer : IEqualityComparer<OpcItem>
    {
        public static ItemReferenceComparer Instance { get; } = new();
        public bool Equals(OpcItem? x, OpcItem? y) => ReferenceEquals(x, y);
        public int GetHashCode(OpcItem obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
    }

    private sealed class NotificationGeneration
    {
        public NotificationGeneration(OpcUaVariableBrowserViewModel owner)
        {
            // One delegate instance per generation, so the same handler is removed later.
            OnValueChanged = (sender, _) => owner.OnValueChanged(this, sender);
        }

        public Dictionary<OpcItem, List<OpcUaVariableEntry>> Entries { get; } =
            new(ItemReferenceComparer.Instance);
        public HashSet<OpcItem> PendingItems { get; } = new(ItemReferenceComparer.Instance);
        public OpcItem.ValueEventHandler OnValueChanged { get; }
        public bool DispatchPending { get; set; }
    }

    private sealed class EntryRoot(OpcItem item, PropertyInfo valueProperty, Func<bool> canWrite)
    {
        public OpcItem Item { get; } = item;
        public PropertyInfo ValueProperty { get; } = valueProperty;
        public Func<bool> CanWrite { get; } = canWrite;
    }
}
