/*
 * Exposes one value, reached inside an OPC UA item's property through a path of property and index
 * steps, as editable text. Reads walk the path with reflection and format the leaf with the
 * invariant culture. Writes parse the text into the leaf type and rebuild a copy of each container
 * along the path with the new leaf. The new root is then assigned back to the item's property in a
 * single set. Value must be used on the dispatcher thread, and CanWrite reports false elsewhere.
 * The owner calls RefreshFromSource or NotifyPermissionChanged so bindings re-read the value or
 * the write permission.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CoreToolKit.Com.OpcUa;

namespace Valrolor.BaseViews.OpcUa
{
    public sealed class OpcUaVariableEntry : ObservableObject
    {
        /// <summary>
        /// Reflection handle on object.MemberwiseClone, which is non-public. It is used to
        /// shallow-copy any container object on the path, whether or not the type offers its own
        /// copy method.
        /// </summary>
        private static readonly MethodInfo CopyObject =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!;

        /// <summary>
        /// The property on Item that holds the root of the graph; path starts from its value.
        /// </summary>
        private readonly PropertyInfo valueProperty;
        /// <summary>
        /// Steps from the root to the leaf; an empty path means the root itself is the edited
        /// value.
        /// </summary>
        private readonly OpcPathSegment[] path;
        private readonly Type targetType;
        private readonly bool hasWritableType;
        private readonly Dispatcher dispatcher;
        /// <summary>
        /// External permission check, re-evaluated on every read of CanWrite and again just before
        /// the write.
        /// </summary>
        private readonly Func<bool> canWrite;

        public string Name { get; }
        public string TypeName { get; }

        public bool CanWrite
        {
            get
            {
                // Off-thread access and non-writable paths return false before any reflection call
                // on the item.
                if (!dispatcher.CheckAccess() || !hasWritableType) return false;
                try
                {
                    // The static check is not sufficient: HasWritablePath checks the actual
                    // current graph, such as whether each indexed container exists and can be
                    // copied.
                    return IsWriteAllowed() && HasWritablePath(valueProperty.GetValue(Item));
                }
                catch (Exception ex)
                {
                    // Any exception from permission or getter calls means the value is shown as
                    // not writable instead of breaking the binding.
                    Trace.TraceWarning("Droit d'écriture OPC UA indisponible pour {0} ({1}).", Name, ex.GetType().Name);
                    return false;
                }
            }
        }

        public string Value
        {
            get
            {
                dispatcher.VerifyAccess();
                object? current = valueProperty.GetValue(Item);
                object? value = ReadPath(current, path);
                // Formattable leaves use the invariant culture, so a double 1.5 shows as "1.5"
                // whatever the UI culture; a null leaf shows as an empty string.
                return value is IFormattable formattable ? formattable.ToString(null, CultureInfo.InvariantCulture) ?? string.Empty : value?.ToString() ?? string.Empty;
            }
            set
            {
                dispatcher.VerifyAccess();
                // Parse errors and copy failures end up in the catch. The finally always raises
                // Value changed, so a rejected or failed edit makes the binding re-read and show
                // the source value again.
                try
                {
                    if (!CanWrite) return; // Evaluate write access first, then validate the leaf value.
                    object? replacement = ConvertFromString(value, targetType);
                    object? current = valueProperty.GetValue(Item);
                    object? result = CopyWithValue(current, valueProperty.PropertyType, 0, replacement);
                    // The copy was built from a snapshot, so the write is dropped if permission
                    // changed or the item's property no longer holds that same root. A null result
                    // is also dropped: for example, blank text for a nullable leaf with an empty
                    // path.
                    if (result is null || !IsWriteAllowed() || !IsCurrentValue(current) || Item.IsReadOnly) return;
                    // The completed graph is assigned in one write.
                    valueProperty.SetValue(Item, result);
                }
                catch (Exception ex)
                {
                    Trace.TraceWarning("Erreur pendant une édition OPC UA pour {0} ({1}).", Name, ex.GetType().Name);
                }
                finally { OnPropertyChanged(nameof(Value)); }
            }
        }

        internal OpcUaClient.OpcItem Item { get; }

        internal OpcUaVariableEntry(string name, OpcUaClient.OpcItem item, PropertyInfo valueProperty,
                                     OpcPathSegment[] path, Type targetType, bool isLeaf,
                                     Dispatcher dispatcher, Func<bool> canWrite)
        {
            Name = name;
            Item = item;
            this.valueProperty = valueProperty;
            this.path = path;
            this.targetType = targetType;
            this.dispatcher = dispatcher;
            this.canWrite = canWrite;
            // A write path needs a leaf target type, a public setter on the root property and on
            // every property step. Index steps are checked only at runtime by HasWritablePath.
            hasWritableType = isLeaf && valueProperty.SetMethod?.IsPublic == true &&
                              path.All(segment => segment.Property is null || segment.Property.SetMethod?.IsPublic == true);
            TypeName = GetFriendlyTypeName(targetType);
        }

        private bool IsWriteAllowed() => !Item.IsReadOnly && canWrite() && !Item.IsReadOnly;

        private bool IsCurrentValue(object? original)
        {
            object? current = valueProperty.GetValue(Item);
            // Value types are compared with Equals because each GetValue returns a fresh box.
            // Reference types must be the same instance. A null original matches only a null
            // current value.
            return original?.GetType().IsValueType == true ? Equals(original, current) : ReferenceEquals(original, current);
        }

        internal void RefreshFromSource()
        {
            OnPropertyChanged(nameof(Value));
            NotifyPermissionChanged();
        }

        internal void NotifyPermissionChanged() => OnPropertyChanged(nameof(CanWrite));

        /// <summary>
        /// A null at any step, an out-of-range index or an unsupported container makes the whole
        /// read yield null.
        /// </summary>
        internal static object? ReadPath(object? current, IReadOnlyList<OpcPathSegment> segments)
        {
            foreach (OpcPathSegment segment in segments)
            {
                if (current is null) return null;
                current = segment.Property is { } property ? property.GetValue(current) : ReadIndex(current, segment.Index);
            }
            return current;
        }

        /// <summary>
        /// Mirrors CopyWithValue's rules without copying anything. A null object before a property
        /// step is allowed when its declared type can be created, but a null before an index step
        /// fails. For example, with path [A, index 2], a null A makes the check false.
        /// </summary>
        private bool HasWritablePath(object? current)
        {
            Type type = valueProperty.PropertyType;
            foreach (OpcPathSegment segment in path)
            {
                if (segment.Property is { } property)
                {
                    if (current is null && !CanCreate(type)) return false;
                    current = current is null ? null : property.GetValue(current);
                    type = property.PropertyType;
                    continue;
                }

                int index = segment.Index;
                if (current is Array array && array.Rank == 1 && array.GetLowerBound(0) == 0 && index < array.Length)
                {
                    type = array.GetType().GetElementType()!;
                    current = array.GetValue(index);
                    continue;
                }
                // Only ArrayList and List<T> pass, because CopyWithValue rebuilds lists by
                // constructing that exact type.
                if (current is IList list && index < list.Count && IsCopiableList(list))
                {
                    type = GetElementType(list.GetType());
                    current = list[index];
                    continue;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Recursively returns a copy of current with the leaf at path's end replaced. For path
        /// [Settings, index 1] on root R, it clones R and copies R.Settings into a new list. It
        /// then puts the replacement at [1], stores the list on the clone and returns the clone.
        /// </summary>
        private object? CopyWithValue(object? current, Type currentType, int position, object? replacement)
        {
            if (position == path.Length) return replacement;

            OpcPathSegment segment = path[position];
            if (segment.Property is { } property)
            {
                // A missing container is created from its declared type; one that cannot be
                // created aborts the edit.
                object container = (current is null ? CreateInstance(currentType) : CopyObject.Invoke(current, null))
                                   ?? throw new InvalidOperationException("Conteneur OPC UA non modifiable.");
                object? child = property.GetValue(container);
                property.SetValue(container, CopyWithValue(child, property.PropertyType, position + 1, replacement));
                return container;
            }

            int index = segment.Index;
            if (current is Array array && array.Rank == 1 && array.GetLowerBound(0) == 0 && index < array.Length)
            {
                Array arrayCopy = (Array)array.Clone();
                arrayCopy.SetValue(CopyWithValue(array.GetValue(index), array.GetType().GetElementType()!, position + 1, replacement), index);
                return arrayCopy;
            }

            if (current is IList list && IsCopiableList(list))
            {
                int count = list.Count;
                if (index >= count) throw new InvalidOperationException("Index OPC UA hors de la liste.");
                // The count is passed as the initial capacity; the copy is then filled item by
                // item.
                IList listCopy = (IList)Activator.CreateInstance(list.GetType(), count)!;
                for (int i = 0; i < count; i++) listCopy.Add(list[i]);
                // A changed count means the source list was modified while being copied, so the
                // edit is aborted.
                if (list.Count != count) throw new InvalidOperationException("Liste OPC UA modifiée pendant la copie.");
                listCopy[index] = CopyWithValue(listCopy[index], GetElementType(list.GetType()), position + 1, replacement);
                return listCopy;
            }

            throw new InvalidOperationException("Index OPC UA non modifiable.");
        }

        private static object? ReadIndex(object value, int index)
        {
            if (value is Array array && array.Rank == 1 && array.GetLowerBound(0) == 0 && index < array.Length)
                return array.GetValue(index);
            // Arrays are excluded here, so multi-dimensional or non-zero-based arrays read as
            // null.
            if (value is IList list && list is not Array && index < list.Count)
                return list[index];
            return null;
        }

        private static bool IsCopiableList(IList list)
        {
            Type type = list.GetType();
            return type == typeof(ArrayList) || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static bool CanCreate(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsValueType || type.GetConstructor(Type.EmptyTypes) is not null;
        }

        /// <summary>
        /// Arrays give their element type; other types give their first generic argument
        /// (List&lt;int&gt; gives int), or object when there is none, as for ArrayList.
        /// </summary>
        internal static Type GetElementType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsArray) return type.GetElementType() ?? typeof(object);
            return type.GetGenericArguments().FirstOrDefault() ?? typeof(object);
        }

        internal static bool IsLeafType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
                   type == typeof(DateTime) || type == typeof(TimeSpan);
        }

        private static object? ConvertFromString(string value, Type targetType)
        {
            Type? underlying = Nullable.GetUnderlyingType(targetType);
            if (underlying is not null)
            {
                // Blank text for a nullable target means null, not a parse error.
                if (string.IsNullOrWhiteSpace(value)) return null;
                targetType = underlying;
            }

            if (targetType == typeof(string)) return value;

            if (targetType == typeof(bool))
            {
                if (bool.TryParse(value, out bool flag)) return flag;
                // Besides "true"/"False", integers are accepted: "0" gives false and "5" gives
                // true.
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)) return number != 0;
                throw new FormatException("Valeur booléenne invalide.");
            }

            // Enum names match case-insensitively.
            if (targetType.IsEnum) return Enum.Parse(targetType, value, true);

            // Blank text for a non-nullable, non-string type gives its default, such as 0 for int.
            if (string.IsNullOrWhiteSpace(value)) return CreateInstance(targetType);

            CultureInfo culture = CultureInfo.InvariantCulture;
            if (targetType == typeof(double))
            {
                double result = double.Parse(value, NumberStyles.Float, culture);
                // Text that parses to infinity or NaN, such as "NaN", is refused.
                if (double.IsInfinity(result) || double.IsNaN(result)) throw new FormatException("Valeur flottante non finie.");
                return result;
            }
            if (targetType == typeof(float))
            {
                float result = float.Parse(value, NumberStyles.Float, culture);
                if (float.IsInfinity(result) || float.IsNaN(result)) throw new FormatException("Valeur flottante non finie.");
                return result;
            }
            if (targetType == typeof(decimal))
            {
                // Thousands separators and exponents are not allowed, so "1,000" and "1e3" fail
                // while "-1.5" and "1.5-" parse.
                NumberStyles styles = NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                                      NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign |
                                      NumberStyles.AllowDecimalPoint;
                return decimal.Parse(value, styles, culture);
            }
            if (targetType == typeof(TimeSpan)) return TimeSpan.Parse(value, culture);

            // Remaining types, such as int or DateTime, go through Convert.ChangeType with the
            // invariant culture.
            return Convert.ChangeType(value, targetType, culture);
        }

        /// <summary>
        /// Strings become empty and value types their default. Reference types need a usable
        /// parameterless constructor, otherwise the result is null.
        /// </summary>
        private static object? CreateInstance(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return string.Empty;
            if (type.IsValueType) return Activator.CreateInstance(type);
            try
            {
                return Activator.CreateInstance(type);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Unwraps Nullable and drops the generic arity suffix. For example, int? gives "Int32" and
        /// Dictionary&lt;string, int&gt; gives "Dictionary&lt;String, Int32&gt;".
        /// </summary>
        private static string GetFriendlyTypeName(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (!type.IsGenericType) return type.Name;
            string name = type.Name.Substring(0, type.Name.IndexOf('`'));
            IEnumerable<string> arguments = type.GetGenericArguments().Select(GetFriendlyTypeName);
            return name + "<" + string.Join(", ", arguments) + ">";
        }
    }

    /// <summary>
    /// A single step is either a property (Property set) or an index (Property null). A default
    /// instance has a null Property and Index 0, so it acts as index 0.
    /// </summary>
    internal readonly struct OpcPathSegment
    {
        internal OpcPathSegment(PropertyInfo property)
        {
            Property = property;
            Index = 0;
        }

        internal OpcPathSegment(int index)
        {
            Property = null;
            Index = index;
        }

        internal PropertyInfo? Property { get; }
        internal int Index { get; }
    }
}
