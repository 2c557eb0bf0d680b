using CoreToolKit.Com.NetFtp.Clients;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace CoreToolKit.Com.NetFtp.Requests
{
    /// <summary>
    /// registre interne de requête qui permet d'enregistrer une requete 
    /// et a la retrouver puis l'executer 
    /// </summary>
    public sealed class RequestRegistry : IRequestRegistry
    {
        /// <summary>
        /// Keys compare ignoring case, so "Upload" and "upload" are the same key.
        /// </summary>
        private readonly ConcurrentDictionary<String, Type> _typesByKey = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Reverse map: a type keeps the last key registered for it.
        /// </summary>
        private readonly ConcurrentDictionary<Type, String> _keysByType = new();

        /// <summary>
        ///  enregistre un requete en respectant une cle pour la sauvegarder
        /// </summary>
        /// <typeparam name="T">type de requete a appliquer</typeparam>
        public void Register<T>(String key) where T : ITransferRequest
        {
            if (String.IsNullOrWhiteSpace(key))
                throw new ArgumentException("La clé est obligatoire.", nameof(key));

            Type type = typeof(T);

            if (!(typeof(ITransferRequest).IsAssignableFrom(type)))
                throw new ArgumentException("Le type doit implémenter ITransferRequest.", nameof(T));

            // Registering again replaces the entry. After Register<A>("x") and then
            // Register<A>("y"), both keys create A, and TryGetKey returns "y".
            _ = _typesByKey[key] = type;
            _ = _keysByType[type] = key;
        }
        /// <summary>
        ///  methode qui permet de créer une instance de type de requete a appliquer 
        /// </summary>
        /// <param name="key">cle de type de requete a aplliquer</param>
        /// <param name="args">arguments</param>
        /// <returns>retourne le  type de requete a executer</returns>
        public ITransferRequest Create(String key, IDictionary<String, Object?>? args)
        {
            // An unknown key throws KeyNotFoundException, and a null key throws from the
            // dictionary.
            if (!(_typesByKey.TryGetValue(key, out Type? type)))
                throw new KeyNotFoundException($"Aucune requête enregistrée pour la clé {key}.");

            // The registered type needs a public parameterless constructor.
            ITransferRequest instance = (ITransferRequest)Activator.CreateInstance(type)!;

            if (args != null)
            {
                foreach (KeyValuePair<String, Object?> kv in args)
                {
                    // Names must match property names exactly, case included. Unknown or read-only
                    // names are skipped without error.
                    PropertyInfo prop = type.GetRuntimeProperty(kv.Key);

                    if (prop != null && prop.CanWrite)
                    {
                        Object? converted = ConvertValue(prop.PropertyType, kv.Value);
                        prop.SetValue(instance, converted);
                    }
                }
            }

            return instance;
        }
        /// <summary>
        ///  permet de recupere le nom du type de requete dans la variable key
        /// </summary>
        /// <param name="type">type a qui peut etre recherche</param>
        /// <param name="key">type recherche</param>
        /// <returns>retourne le type de requete trouve</returns>
        public Boolean TryGetKey(Type type, out String key)
        {
            return _keysByType.TryGetValue(type, out key);
        }

        /// <summary>
        /// Tried in order: null passes through, a value already of the target type is kept, an enum
        /// comes from a string ignoring case, a TimeSpan comes from a string ("00:00:05" is five
        /// seconds), and anything else goes through Convert.ChangeType ("5" becomes Int32 5).
        /// </summary>
        private static Object ConvertValue(Type targetType, Object? value)
        {
            if (value == null) return null!;
            if (targetType.IsInstanceOfType(value)) return value;

            if (targetType.GetTypeInfo().IsEnum && value is String s)
                return Enum.Parse(targetType, s, ignoreCase: true);

            if (targetType == typeof(TimeSpan) || targetType == typeof(TimeSpan?))
            {
                if (value is String str)
                {
                    return (String.IsNullOrEmpty(str) ? (TimeSpan?)null : TimeSpan.Parse(str))!;
                }
            }
            return Convert.ChangeType(value, targetType)!;
        }
    }
}
