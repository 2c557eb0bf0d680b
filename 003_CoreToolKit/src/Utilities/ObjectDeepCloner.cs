/*
 * Deep-copies an object graph by reflection, keeping one identity-keyed map from each original
 * reference to its copy. CloneValueInternal dispatches each value. Value types and strings are
 * returned as they are, and references already seen return their copy. Arrays, List<T> and
 * Dictionary<K,V> are rebuilt element by element, and ICloneable objects copy themselves. Any
 * other object is created with a parameterless constructor, then its properties and fields are
 * copied recursively. Each helper records its new object in the map before it recurses, so shared
 * references stay shared and cycles end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace CoreToolKit.Utilities
{
    public static class ObjectDeepCloner
    {
        /// <summary>
        /// Keys are compared by identity, so two distinct objects that override Equals to match
        /// each other still get separate entries and separate copies.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();

            private ReferenceEqualityComparer() { }

            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(object obj)
            {
                // RuntimeHelpers.GetHashCode ignores any GetHashCode override, which keeps the
                // hash consistent with the reference comparison above.
                return obj == null ? 0 : RuntimeHelpers.GetHashCode(obj);
            }
        }

        public static T DeepClone<T>(T source)
        {
            if (source == null)
                return default(T);

            var visited = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            return (T)CloneValueInternal(source, visited);
        }

        private static object CloneValueInternal(object source, IDictionary<object, object> visited)
        {
            if (source == null)
                return null;

            var type = source.GetType();
            // A struct is returned as a boxed copy without looking inside it, so any
            // reference-typed fields it holds still point at the original objects.
            if (IsImmutable(type))
                return source;

            object existing;
            // This lookup is what stops cycles. When a child points back to its parent, the
            // back-reference finds the parent's partly built copy instead of recursing forever.
            if (visited.TryGetValue(source, out existing))
                return existing;

            if (type.IsArray)
                return CloneArrayInternal((Array)source, visited);

            if (IsGenericList(type))
                return CloneGenericListInternal((IList)source, type, visited);

            if (IsGenericDictionary(type))
                return CloneGenericDictionaryInternal((IDictionary)source, type, visited);

            // The depth of this copy depends on the type's own Clone implementation.
            if (source is ICloneable cloneable)
            {
                object cloned = cloneable.Clone();
                visited[source] = cloned;
                return cloned;
            }

            return CloneObjectByPropertiesInternal(source, type, visited);
        }

        private static object CloneObjectByPropertiesInternal(object source, Type type, IDictionary<object, object> visited)
        {
            ConstructorInfo ctor = type.GetConstructor(Type.EmptyTypes);
            // Only a public parameterless constructor is looked up. Without one, the original
            // object itself is placed in the result and shared.
            if (ctor == null)
                return source;

            object resultObject = ctor.Invoke(Array.Empty<object>());
            visited[source] = resultObject;

            var properties = type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                                 .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0);

            foreach (var prop in properties)
            {
                object value = prop.GetValue(source, null);
                object clonedValue = CloneValueInternal(value, visited);
                prop.SetValue(resultObject, clonedValue, null);
            }

            // Each level uses DeclaredOnly while walking up the base types, so every instance
            // field is copied once, including private fields of base classes. This pass runs after
            // the property pass, so the final value of an auto-property is the one written to its
            // backing field. Delegate fields keep whatever the constructor assigned.
            for (Type t = type; t != null; t = t.BaseType)
            {
                foreach (var field in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                                       .Where(f => !typeof(Delegate).IsAssignableFrom(f.FieldType)))
                {
                    field.SetValue(resultObject, CloneValueInternal(field.GetValue(source), visited));
                }
            }

            return resultObject;
        }

        private static object CloneArrayInternal(Array sourceArray, IDictionary<object, object> visited)
        {
            if (sourceArray == null) return null;
            Type elementType = sourceArray.GetType().GetElementType();
            if (elementType == null) return null;

            // Multidimensional arrays get a shallow Array.Clone, so their elements are shared with
            // the source.
            if (sourceArray.Rank != 1)
            {
                object cloned = sourceArray.Clone();
                visited[sourceArray] = cloned;
                return cloned;
            }

            int length = sourceArray.Length;
            Array targetArray = Array.CreateInstance(elementType, length);
            visited[sourceArray] = targetArray;

            for (int i = 0; i < length; i++)
            {
                object elem = sourceArray.GetValue(i);
                object clonedElem = CloneValueInternal(elem, visited);
                targetArray.SetValue(clonedElem, i);
            }
            return targetArray;
        }

        private static object CloneGenericListInternal(IList sourceList, Type listType, IDictionary<object, object> visited)
        {
            if (sourceList == null) return null;

            // Only an exact List<T> reaches this point. The new list comes from its parameterless
            // constructor and is filled in source order with cloned items.
            IList newList = (IList)Activator.CreateInstance(listType);
            if (newList == null) return sourceList;

            visited[sourceList] = newList;
            foreach (var item in sourceList)
            {
                object clonedItem = CloneValueInternal(item, visited);
                newList.Add(clonedItem);
            }
            return newList;
        }

        private static object CloneGenericDictionaryInternal(IDictionary sourceDictionary, Type dictionaryType, IDictionary<object, object> visited)
        {
            if (sourceDictionary == null) return null;

            // The source's Comparer goes to the new dictionary's constructor. For example, an
            // OrdinalIgnoreCase dictionary still treats "Key" and "key" as one entry. Keys are
            // cloned as well as values.
            object comparer = dictionaryType.GetProperty("Comparer").GetValue(sourceDictionary, null);
            IDictionary newDict = (IDictionary)Activator.CreateInstance(dictionaryType, comparer);
            if (newDict == null) return sourceDictionary;

            visited[sourceDictionary] = newDict;
            foreach (DictionaryEntry entry in sourceDictionary)
            {
                object clonedKey = CloneValueInternal(entry.Key, visited);
                object clonedVal = CloneValueInternal(entry.Value, visited);
                newDict.Add(clonedKey, clonedVal);
            }
            return newDict;
        }

        private static bool IsImmutable(Type type)
        {
            if (type.IsValueType) return true;
            if (type == typeof(string)) return true;
            if (type == typeof(decimal) ||
                type == typeof(DateTime) ||
                type == typeof(DateTimeOffset) ||
                type == typeof(TimeSpan) ||
                type == typeof(Guid) ||
                type == typeof(Type)) return true;
            return false;
        }

        private static bool IsGenericList(Type type)
        {
            if (type == null) return false;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        private static bool IsGenericDictionary(Type type)
        {
            if (type == null) return false;
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>);
        }
    }


}
