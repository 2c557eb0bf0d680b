using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml.Serialization;

namespace CoreToolKit.IO
{
    public static class Serializer
    {
        /// <summary>
        /// Shared by all callers of this class. Most entry points clear it first and set it on
        /// failure, but InsertJsonAfterIndex and the two direct file readers leave it untouched.
        /// </summary>
        private static string _lastError;

        // Ecriture atomique : un fichier temporaire dans le meme repertoire, puis renommage.
        // Evite qu'une interruption (arret du service, coupure d'alimentation) ne laisse
        // un fichier de configuration tronque que le programme ne saurait pas relire.
        public static void SerializeJsonAtomic<T>(T value, string filePath)
        {
            // A null value or a failed serialization yields null here, and it is turned into an
            // exception before anything is written, so the target file keeps its previous content.
            var content = SerializeJson(value) ?? throw new InvalidDataException("Sérialisation JSON impossible.");
            // The content is written as UTF-8 without a byte-order mark.
            WriteBytesAtomic(new UTF8Encoding(false).GetBytes(content), filePath);
        }

        public static void WriteBytesAtomic(byte[] bytes, string filePath)
        {
            if (bytes == null) throw new System.ArgumentNullException(nameof(bytes));
            var destination = Path.GetFullPath(filePath);
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The temporary file sits next to the destination so the final rename stays on the
            // same volume. The random suffix together with CreateNew keeps two concurrent writers
            // from sharing one temporary file.
            var temporary = destination + "." + System.Guid.NewGuid().ToString("N") + ".tmp";
            // After a successful commit the temporary file no longer exists. After any failure the
            // finally block deletes it and the exception still propagates.
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Flush(true) pushes the bytes to disk before the rename makes them visible
                    // under the destination name.
                    stream.Write(bytes, 0, bytes.Length); stream.Flush(true);
                }
                CommitTemporaryFile(temporary, destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }

        private static void CommitTemporaryFile(string temporary, string destination)
        {
            // Allows up to 20 attempts, 50 ms apart (about one second of waiting), because another
            // process briefly holding the destination can make the replacement fail.
            for (var attempt = 0; ; attempt++)
            {
                // A retry happens only when the error counts as transient and both files are still
                // in place. Any other error, or the 20th failure, propagates.
                try
                {
                    // Replace is used when the destination exists and Move otherwise. Passing null
                    // to Replace skips the backup copy.
                    if (File.Exists(destination)) File.Replace(temporary, destination, null);
                    else File.Move(temporary, destination);
                    return;
                }
                catch (IOException error) when (attempt < 19 && IsTransientReplacementFailure(error)
                    && File.Exists(temporary) && File.Exists(destination)) { System.Threading.Thread.Sleep(50); }
            }
        }

        private static bool IsTransientReplacementFailure(IOException error)
        {
            // Compares the low 16 bits of HResult with the fixed set of codes treated as
            // transient.
            var code = error.HResult & 0xffff; return code == 0x20 || code == 0x21 || code == 0x497;
        }
        public static string LastError => _lastError;
        /// <summary>
        /// Also true before any operation has run.
        /// </summary>
        public static bool LastOperationSucceeded => string.IsNullOrEmpty(_lastError);

        // ================================================================
        // Profil JSON par défaut (back-compatible)
        // ================================================================

        public static IJsonSettingsProvider JsonSettingsProvider { get; private set; }

        /// <summary>
        /// Replaces the settings provider for every later JSON call in the process. A null provider
        /// is rejected.
        /// </summary>
        public static void ConfigureJson(IJsonSettingsProvider provider)
        {
            JsonSettingsProvider = provider ?? throw new System.ArgumentNullException(nameof(provider));
        }

        private static JsonSerializerSettings GetJsonSettings()
        {
            // Without a provider, or when it returns null, plain default settings are used, and
            // they are rebuilt on each call.
            return JsonSettingsProvider?.GetSettings() ?? new JsonSerializerSettings();
        }

        // ================================================================
        // JSON
        // ================================================================

        public static string SerializeJson<T>(T obj)
        {
            _lastError = null;
            // A null object is reported through LastError and a null result rather than by
            // throwing.
            if (obj is null) { _lastError = SerializerMessages.ObjectNullError; return null; }

            try { return JsonConvert.SerializeObject(obj, GetJsonSettings()); }
            catch (System.Exception e)
            {
                _lastError = string.Format(SerializerMessages.JsonSerializationError, e.Message);
                return null;
            }
        }

        // Ajouté l'extension ".json" si besoin
        public static bool SerializeJson<T>(T obj, string filePath)
        {
            var json = SerializeJson(obj);
            if (json is null) return false;

            try
            {
                // The suffix check is case-sensitive, so "data.JSON" is written as
                // "data.JSON.json". A null path throws here and is reported as a file error.
                if (!filePath.EndsWith(".json")) filePath += ".json";
                // Overwrites the file in place, unlike SerializeJsonAtomic.
                File.WriteAllText(filePath, json);
                return true;
            }
            catch (System.Exception e)
            {
                _lastError = string.Format(SerializerMessages.JsonSerializationFileErr, e.Message);
                return false;
            }
        }

        public static T DeserializeJson<T>(string json)
        {
            _lastError = null;

            // Blank input sets LastError. A valid JSON "null" instead returns default(T) with no
            // error.
            if (string.IsNullOrWhiteSpace(json)) { _lastError = SerializerMessages.JsonEmptyStringError; return default; }
            try { return JsonConvert.DeserializeObject<T>(json, GetJsonSettings()); }
            catch (System.Exception e) { _lastError = string.Format(SerializerMessages.JsonDeserializationError, e.Message); return default; }
        }

        //Ajoute l'extension ".json" si besoin
        public static T DeserializeJsonFromFile<T>(string filePath)
        {
            _lastError = null;

            // A null path skips the suffix and then fails the existence check, since File.Exists
            // returns false for null.
            if (filePath != null && !filePath.EndsWith(".json")) filePath += ".json";

            if (!File.Exists(filePath))
            {
                _lastError = string.Format(SerializerMessages.JsonDeserializationFileErr, filePath);
                return default;
            }

            // DeserializeJson resets LastError itself and reports parse failures, so this catch
            // only sees read errors.
            try { return DeserializeJson<T>(File.ReadAllText(filePath)); }
            catch (System.Exception e) { _lastError = string.Format(SerializerMessages.JsonDeserializationFileErr, e.Message); return default; }
        }

        // ================================================================
        // JSON lignes
        // ================================================================

        public static void InsertJsonAfterIndex<T>(T item, string filePath, int afterIndex)
        {
            if (string.IsNullOrWhiteSpace(filePath)) throw new System.ArgumentNullException(nameof(filePath));
            // An afterIndex of -1 inserts before the first line, and an index at or past the last
            // line appends.
            if (afterIndex < -1) throw new System.ArgumentOutOfRangeException(nameof(afterIndex));
            var lines = new System.Collections.Generic.List<string>();
            // The whole file is read and rewritten. A missing file starts as an empty list.
            if (File.Exists(filePath)) lines.AddRange(File.ReadAllLines(filePath));
            // Uses a plain serializer rather than the configured JSON settings. Formatting.None
            // keeps the value on a single line.
            var serializer = JsonSerializer.Create();
            string json;
            using (var writer = new StringWriter())
            using (var jsonWriter = new JsonTextWriter(writer) { Formatting = Formatting.None, CloseOutput = false, AutoCompleteOnClose = false })
            { serializer.Serialize(jsonWriter, item); jsonWriter.Flush(); json = writer.ToString(); }
            var insertAt = afterIndex + 1;
            if (insertAt >= lines.Count) lines.Add(json); else lines.Insert(insertAt, json);
            // WriteAllLines ends every line, the last included, with a line break.
            File.WriteAllLines(filePath, lines);
        }

        /// <summary>
        /// Désérialise la première valeur JSON trouvée dans un fichier existant
        /// en lisant les tokens depuis le début, sans charger tout le fichier en mémoire en
        /// une seule string et sans désérialiser toutes les valeurs.
        /// </summary>
        public static T DeserializeFirstJsonValueFromFile<T>(string filePath)
        {
            // Any failure, including a missing file, unreadable JSON or a type mismatch, returns
            // default(T) without setting LastError.
            try
            {
                // FileShare.ReadWrite lets the file be read while another process keeps it open
                // for writing.
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var streamReader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 65536))
                using (var reader = new JsonTextReader(streamReader))
                {
                    // SupportMultipleContent accepts several top-level values in a row. With
                    // CheckAdditionalContent off, the serializer does not reject what follows the
                    // value it reads.
                    reader.SupportMultipleContent = true;
                    var serializer = JsonSerializer.Create(GetJsonSettings());
                    serializer.CheckAdditionalContent = false;

                    // Skips leading comments so that Deserialize starts on the first value token.
                    while (reader.Read() && reader.TokenType == JsonToken.Comment) { }

                    return serializer.Deserialize<T>(reader);
                }
            }
            catch (System.Exception) { return default; }
        }

        /// <summary>
        /// Désérialise la valeur JSON située à un index donné
        /// (0-based) dans un fichier contenant une séquence de valeurs JSON top-level, sans charger
        /// tout le fichier en mémoire, en sautant les (index) premières valeurs.
        /// </summary>
        /// <exception cref="System.ArgumentOutOfRangeException">Thrown when <paramref name="index"/> is negative.</exception>
        public static T DeserializeJsonValueAtIndexFromFile<T>(string filePath, int index)
        {
            // A negative index throws before the file is opened. Every other failure returns
            // default(T).
            if (index < 0)
            {
                throw new System.ArgumentOutOfRangeException(nameof(index));
            }

            try
            {
                using (var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var streamReader = new StreamReader(fileStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: 65536))
                using (var reader = new JsonTextReader(streamReader))
                {
                    reader.SupportMultipleContent = true;
                    var serializer = JsonSerializer.Create(GetJsonSettings());
                    serializer.CheckAdditionalContent = false;

                    // Only top-level values reach this check, because nested tokens are consumed
                    // whole by the skip below. For the file {"a":1} [2,3] 4, index 2 returns 4 and
                    // index 3 returns default(T).
                    int currentIndex = -1;
                    while (reader.Read())
                    {
                        if (reader.TokenType == JsonToken.Comment)
                        {
                            continue;
                        }

                        if (reader.TokenType == JsonToken.StartObject
                            || reader.TokenType == JsonToken.StartArray
                            || reader.TokenType == JsonToken.Integer
                            || reader.TokenType == JsonToken.Float
                            || reader.TokenType == JsonToken.String
                            || reader.TokenType == JsonToken.Boolean
                            || reader.TokenType == JsonToken.Null)
                        {
                            currentIndex++;
                            if (currentIndex == index)
                            {
                                return serializer.Deserialize<T>(reader);
                            }

                            // Skip this top-level valeur en la consommant (consomme son sous-arbre
                            // pour un objet/tableau imbriqué) avant de passer à la suivante.
                            serializer.Deserialize<object>(reader);
                        }
                    }

                    // The file holds fewer than index + 1 values.
                    return default;
                }
            }
            catch (System.Exception) { return default; }
        }

        // ================================================================
        // Ensure Trailing NewLine
        // ================================================================


        /// <summary>
        /// Garantit un saut de ligne final dans le fichier.
        /// Utilisé pour les fichiers JSONL où chaque ligne doit se terminer par \n.
        /// </summary>
        public static void EnsureTrailingNewLine(string filePath)
        {
            // A missing file is not created, and an empty file is left empty.
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                return;

            FileStream fs = null;

            try
            {
                fs = new FileStream(
                    filePath,
                    FileMode.Open,
                    FileAccess.ReadWrite,
                    FileShare.ReadWrite);

                if (fs.Length == 0)
                    return;

                // Lecture du dernier octet
                fs.Seek(-1, SeekOrigin.End);

                // A trailing carriage return also counts as a line end, so a file ending in CR is
                // left unchanged.
                int lastByte = fs.ReadByte();

                // Déjà correct
                if (lastByte == '\n')
                    return;

                // CRLF fichier Windows
                if (lastByte == '\r')
                    return;

                // Ajout manquant
                byte[] newLine =
                    Encoding.UTF8.GetBytes(System.Environment.NewLine);

                // Appends Environment.NewLine, so the added sequence depends on the platform
                // running the code.
                fs.Seek(0, SeekOrigin.End);
                fs.Write(newLine, 0, newLine.Length);
                fs.Flush();
            }
            catch (System.Exception)
            {
                // Jamais bloquer une lecture future.
            }
            finally
            {
                if (fs != null)
                    fs.Dispose();
            }
        }

        

        // ================================================================
        // XML
        // ================================================================

        public static string SerializeXml<T>(T obj)
        {
            _lastError = null;
            if (obj is null) { _lastError = SerializerMessages.ObjectNullError; return null; }

            try
            {
                // Only the declared type T is known to XmlSerializer, so an instance of a derived
                // type fails unless T declares it with XmlInclude.
                var serializer = new XmlSerializer(typeof(T));
                using var writer = new StringWriter();
                serializer.Serialize(writer, obj);
                return writer.ToString();
            }
            catch (System.Exception e)
            {
                _lastError = string.Format(SerializerMessages.XmlSerializationError, e.Message);
                return null;
            }
        }

        public static bool SerializeXml<T>(T obj, string filePath)
        {
            var xml = SerializeXml(obj);
            if (xml is null) return false;

            try
            {
                // Uses the same case-sensitive suffix rule as the JSON overload, with ".xml".
                if (!filePath.EndsWith(".xml")) filePath += ".xml";
                File.WriteAllText(filePath, xml);
                return true;
            }
            catch (System.Exception e)
            {
                _lastError = string.Format(SerializerMessages.XmlSerializationError, e.Message);
                return false;
            }
        }

        public static T DeserializeXml<T>(string xml)
        {
            _lastError = null;

            if (string.IsNullOrWhiteSpace(xml)) { _lastError = SerializerMessages.XmlEmptyStringError; return default; }
            try
            {
                var deserializer = new XmlSerializer(typeof(T));
                using var reader = new StringReader(xml);
                return (T)deserializer.Deserialize(reader);
            }
            catch (System.Exception e)
            {
                _lastError = string.Format(SerializerMessages.XmlDeserializationError, e.Message);
                return default;
            }
        }

        public static T DeserializeXmlFromFile<T>(string filePath)
        {
            _lastError = null;
            
            if (filePath != null && !filePath.EndsWith(".xml")) filePath += ".xml";

            if (!File.Exists(filePath))
            {
                _lastError = string.Format(SerializerMessages.FileNotExist, filePath);
                return default;
            }

            try { return DeserializeXml<T>(File.ReadAllText(filePath)); }
            catch (System.Exception e) { _lastError = string.Format(SerializerMessages.XmlDeserializationError, e.Message); return default; }
        }

        // ================================================================
        // Profil JSON polymorphe
        // ================================================================

        public sealed class PolymorphicJsonProfile : IJsonSettingsProvider
        {
            /// <summary>
            /// Registre de polymorphisme pour les types a serialiser/deserialiser.
            /// Construit a partir de la liste des (type de base, discriminant, type concret).
            /// </summary>
            /// <param name="registrations">Mappings de types a enregistrer.</param>
            /// <param name="formatting">Formatting JSON. Defaut Indented (lisible, git-friendly).</param>
            /// <param name="nullValueHandling">Comportement pour les valeurs null dans les objets serialises. Defaut Ignore (plus compact et robuste).</param>
            public PolymorphicJsonProfile(
                IEnumerable<PolymorphicRegistration> registrations,
                Formatting formatting = Formatting.Indented,
                NullValueHandling nullValueHandling = NullValueHandling.Ignore)
            {
                if (registrations is null) throw new System.ArgumentNullException(nameof(registrations));
                _formatting = formatting;
                _nullValueHandling = nullValueHandling;

                // Regroupement par type de base pour construire un converter polymorphe par base.
                var byBase = registrations.GroupBy(r => r.BaseType);
                foreach (var group in byBase)
                {
                    // The property name comes from the first registration of each base type. Names
                    // set on the other registrations of that group are not used.
                    var registry = new TypeDiscriminatorRegistry(group.First().DiscriminatorPropertyName);

                    foreach (var reg in group)
                    {
                        // A repeated discriminator or concrete type overwrites the earlier mapping
                        // (see Register).
                        registry.Register(reg.Discriminator, reg.ConcreteType);
                    }

                    // Construit un PolymorphicConverter<BaseType> generique.
                    var converter = (JsonConverter)System.Activator.CreateInstance(
                        type: typeof(PolymorphicConverter<>).MakeGenericType(group.Key),
                        args: new object[] { registry });
                    // The converter is built through reflection because the base type is known
                    // only at run time.
                    _converters.Add(converter);
                }
            }
            private readonly List<JsonConverter> _converters = new List<JsonConverter>();
            private readonly Formatting _formatting;
            private readonly NullValueHandling _nullValueHandling;

            public JsonSerializerSettings GetSettings()
            {
                // Each call returns a new settings object, but all of them share the same
                // converter instances. Reference loops are skipped instead of throwing, and no
                // $id/$ref metadata is written.
                var settings = new JsonSerializerSettings
                {
                    Formatting = _formatting,
                    NullValueHandling = _nullValueHandling,
                    ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
                    PreserveReferencesHandling = PreserveReferencesHandling.None
                };

                foreach (var conv in _converters) settings.Converters.Add(conv);

                return settings;
            }
        }
    }

    // ================================================================
    // Registre simple Discriminant -> Type concret (par type de base polymorphe)
    // ================================================================

    /// <summary>
    /// Definit le mapping entre un discriminant JSON (string) et un type concret .NET.
    /// Utilisable pour serialiser/deserialiser un type de base polymorphe (interface ou classe
    /// abstraite) vers plusieurs sous-types.
    /// </summary>
    public sealed class TypeDiscriminatorRegistry : ITypeDiscriminatorRegistry
    {
        public TypeDiscriminatorRegistry(string discriminatorPropertyName = "type")
        {
            // A blank property name falls back to "type".
            DiscriminatorPropertyName = string.IsNullOrWhiteSpace(discriminatorPropertyName)
                ? "type"
                : discriminatorPropertyName;
            // Discriminators are matched ignoring case when reading, so "oxygen" resolves like
            // "Oxygen". Types are matched exactly.
            _forward = new Dictionary<string, System.Type>(System.StringComparer.OrdinalIgnoreCase);
            _reverse = new Dictionary<System.Type, string>();
        }
        private readonly Dictionary<string, System.Type> _forward;
        private readonly Dictionary<System.Type, string> _reverse;
        public string DiscriminatorPropertyName { get; }

        /// <summary>Enregistre un mapping discriminant -> type concret.</summary>
        public TypeDiscriminatorRegistry Register(string discriminator, System.Type type)
        {
            if (string.IsNullOrWhiteSpace(discriminator)) throw new System.ArgumentException("Discriminant vide", nameof(discriminator));
            if (type is null) throw new System.ArgumentNullException(nameof(type));

            // Both maps are overwritten and never cleared. Registering "A" and then "B" for one
            // type writes "B" but still reads both.
            _forward[discriminator] = type;
            _reverse[type] = discriminator;
            return this;
        }

        /// <summary>Recupere le type concret pour un discriminant donne.</summary>
        public bool TryGet(string discriminator, out System.Type type)
        {
            // A null discriminator throws from the dictionary.
            return _forward.TryGetValue(discriminator, out type);
        }

        /// <summary>Recupere le discriminant pour un type concret donne.</summary>
        public bool TryGetDiscriminator(System.Type type, out string discriminator)
        {
            return _reverse.TryGetValue(type, out discriminator);
        }

        /// <summary>Exporte tous les mappings discriminant -> type en IReadOnlyDictionary&lt;string, Type&gt;.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<string, System.Type> All => _forward;
    }

    // ================================================================
    // Registration

    public sealed class PolymorphicRegistration
    {
        /// <summary>
        /// PolymorphicJsonProfile reads this only from the first registration of each base type.
        /// </summary>
        public string DiscriminatorPropertyName { get; set; } = "type";
        public System.Type BaseType { get; set; }
        public string Discriminator { get; set; }
        public System.Type ConcreteType { get; set; }

        public PolymorphicRegistration(System.Type baseType, string discriminator, System.Type concreteType)
        {
            BaseType = baseType ?? throw new System.ArgumentNullException(nameof(baseType));
            Discriminator = discriminator ?? throw new System.ArgumentNullException(nameof(discriminator));
            ConcreteType = concreteType ?? throw new System.ArgumentNullException(nameof(concreteType));
        }
    }

    /// <summary>
    /// <para>
    /// JsonConverter&lt;TBase&gt; polymorphe. À enregistrer dans JsonSerializerSettings.Converters.
    /// </para>
    /// <para>
    /// Sérialise chaque instance en injectant le discriminant à la racine (ex: <c>"type": "Oxygen"</c>),
    /// puis délègue la désérialisation au type concret correspondant via le registre.
    /// </para>
    /// 
    /// <para>
    /// Les propriétés sérialisées du type concret sont inlinées (à plat) dans l'objet
    /// produit, sans wrapper – au format JSON produit, on ne voit que les champs du type concret
    /// auxquels on ajoute le discriminant.
    /// </para>
    /// 
    /// <para>
    /// Si le type concret declare un constructeur marque
    /// <see cref="Newtonsoft.Json.JsonConstructorAttribute"/>, la deserialisation utilise ce constructeur.
    /// </para>
    /// 
    /// <para>
    /// Les specs de serialisation du type concret (JsonPropertyAttribute, etc.)
    /// sont respectees car on passe par le serializer standard a l'interieur du converter.
    /// </para>
    /// </summary>
    /// <typeparam name="TBase">Type de base polymorphe (interface ou classe abstraite).</typeparam>
    /// <example>
    /// <code>
    /// var registry = new TypeDiscriminatorRegistry()
    ///     .Register("Oxygen",  typeof(OxygenReading))
    ///     .Register("Flowmeter", typeof(FlowmeterReading));
    ///
    /// var settings = new JsonSerializerSettings();
    /// settings.Converters.Add(new PolymorphicConverter&lt;IMeasurement&gt;(registry));
    ///
    /// string json = JsonConvert.SerializeObject(measurements, settings);
    /// // [{"type":"Oxygen","Value":21.2,"Unit":"Percent"}, {"type":"Flowmeter",...}]
    ///
    /// var back = JsonConvert.DeserializeObject&lt;List&lt;IMeasurement&gt;&gt;(json, settings);
    /// // Chaque element est bien une instance de son type concret (OxygenReading / FlowmeterReading)
    /// </code>
    /// </example>
    public sealed class PolymorphicConverter<TBase> : JsonConverter<TBase> where TBase : class
    {
        public PolymorphicConverter(ITypeDiscriminatorRegistry registry)
        {
            _registry = registry ?? throw new System.ArgumentNullException(nameof(registry));
        }
        private readonly ITypeDiscriminatorRegistry _registry;
        // Valeurs en cours d'ecriture sur ce thread : chaque niveau imbrique a son propre serializer,
        // qui ne voit pas les boucles passant par les niveaux parents.
        [System.ThreadStatic] private static List<object> _writing;

        /// <summary>
        /// Cree un serializer interne reprenant les reglages du serializer fourni et tous ses
        /// converters ; celui-ci n'est ignore que pour la valeur racine, pour eviter la recursion
        /// infinie lors de la serialisation/deserialisation de la valeur concrete, et reste
        /// applique aux valeurs imbriquees.
        /// </summary>
        private JsonSerializer CreateSerializerWithoutSelf(JsonSerializer baseSerializer)
        {
            // Copies the listed settings one by one. Any setting not listed keeps the
            // JsonSerializer default in the inner serializer.
            var s = new JsonSerializer
            {
                Formatting = baseSerializer.Formatting,
                NullValueHandling = baseSerializer.NullValueHandling,
                ReferenceLoopHandling = baseSerializer.ReferenceLoopHandling,
                PreserveReferencesHandling = baseSerializer.PreserveReferencesHandling,
                ContractResolver = baseSerializer.ContractResolver,
                Culture = baseSerializer.Culture,
                DateFormatHandling = baseSerializer.DateFormatHandling,
                DateParseHandling = baseSerializer.DateParseHandling,
                DateTimeZoneHandling = baseSerializer.DateTimeZoneHandling,
                FloatFormatHandling = baseSerializer.FloatFormatHandling,
                FloatParseHandling = baseSerializer.FloatParseHandling,
                MetadataPropertyHandling = baseSerializer.MetadataPropertyHandling,
                MissingMemberHandling = baseSerializer.MissingMemberHandling,
                ObjectCreationHandling = baseSerializer.ObjectCreationHandling,
                DefaultValueHandling = baseSerializer.DefaultValueHandling,
                ConstructorHandling = baseSerializer.ConstructorHandling,
                MaxDepth = baseSerializer.MaxDepth,
                StringEscapeHandling = baseSerializer.StringEscapeHandling,
                SerializationBinder = baseSerializer.SerializationBinder,
                TypeNameHandling = baseSerializer.TypeNameHandling
            };

            for (int i = 0; i < baseSerializer.Converters.Count; i++)
            {
                var conv = baseSerializer.Converters[i];
                if (conv is SkipFirstUseConverter skipping && ReferenceEquals(skipping.Inner, this))
                    conv = this;
                // The comparison is by reference, so converters for other base types are kept,
                // even other PolymorphicConverter instances.
                if (!ReferenceEquals(conv, this)) // seul *this* converter est ignore pour la racine
                    s.Converters.Add(conv);
                else
                    s.Converters.Add(new SkipFirstUseConverter(this));
            }

            return s;
        }

        // Delegue a ce converter, sauf lors de la premiere verification (valeur racine).
        private sealed class SkipFirstUseConverter : JsonConverter
        {
            public SkipFirstUseConverter(PolymorphicConverter<TBase> inner) { Inner = inner; }
            public PolymorphicConverter<TBase> Inner { get; }
            private bool _used;
            private bool Use() { var used = _used; _used = true; return used; }
            public override bool CanRead => Use();
            public override bool CanWrite => Use();
            public override bool CanConvert(System.Type objectType) => Inner.CanConvert(objectType);
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => Inner.WriteJson(writer, value, serializer);
            public override object ReadJson(JsonReader reader, System.Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Une valeur imbriquee ecrite sans discriminant (fichiers anterieurs) est relue comme son type declare.
                var token = JToken.ReadFrom(reader);
                if (!objectType.IsAbstract && token is JObject obj && obj[Inner._registry.DiscriminatorPropertyName] == null)
                    return obj.ToObject(objectType, Inner.CreateSerializerWithoutSelf(serializer));
                using (var tokenReader = token.CreateReader())
                    return tokenReader.Read() ? Inner.ReadJson(tokenReader, objectType, existingValue, serializer) : null;
            }
        }


        /// <summary>
        /// <para>
        /// Sérialisation : injecte le discriminant en racine puis inline les propriétés du type concret.
        /// </para>
        /// 
        /// <para>
        /// Au lieu de passer par serializer.Serialize() sur l'objet concret
        /// (ce qui re-invoquerait ce converter, d'ou une recursion infinie), on utilise
        /// <c>JObject.FromObject(value, internalSerializer)</c> avec le serializer sans ce converter.
        /// </para>
        /// 
        /// <para>
        /// FromObject convertit l'objet en JObject en respectant <see cref="NullValueHandling"/>,
        /// les settings, les autres converters et les specs de serialisation du type concret.
        /// Le champ du discriminant eventuellement produit par le type concret n'est pas recopie.
        /// </para>
        /// </summary>
        public override void WriteJson(JsonWriter writer, TBase value, JsonSerializer serializer)
        {
            // A null value is written as JSON null without a discriminator.
            if (Equals(value, null))
            {
                writer.WriteNull();
                return;
            }
            if (_writing != null && _writing.Any(item => ReferenceEquals(item, value)))
            {
                if (serializer.ReferenceLoopHandling == ReferenceLoopHandling.Error)
                    throw new JsonSerializationException($"Boucle de reference detectee pour le type {value.GetType().Name}.");
                writer.WriteNull();
                return;
            }

            // An unregistered type is written with its short Name as discriminator. Reading it
            // back requires that name to be registered.
            writer.WriteStartObject();
            // Ecrit le discriminant en racine de l'objet.
            if (!_registry.TryGetDiscriminator(value.GetType(), out string discriminator))
                discriminator = value.GetType().Name; // fallback sur le nom de type

            // The discriminator is always the first property of the object.
            writer.WritePropertyName(_registry.DiscriminatorPropertyName);
            writer.WriteValue(discriminator);

            var innerSerializer = CreateSerializerWithoutSelf(serializer);
            JObject subToken;
            (_writing ??= new List<object>()).Add(value);
            try { subToken = JObject.FromObject(value, innerSerializer); } // ⚠ PAS serializer.Serialize(writer, value)
            finally { _writing.RemoveAt(_writing.Count - 1); }

            foreach (var prop in subToken.Properties())
            {
                // Any property of the concrete type with the discriminator's name, in any casing,
                // is dropped so the object holds that key only once.
                if (!string.Equals(prop.Name, _registry.DiscriminatorPropertyName, System.StringComparison.OrdinalIgnoreCase))
                    prop.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Désérialisation : lit le discriminant, résout le type concret puis délègue.
        /// <para>
        /// <list type="bullet">
        ///   <item><description>Avec un constructeur [JsonConstructor] : ToObject(concreteType, internalSerializer), qui resout les parametres du constructeur.</description></item>
        ///   <item><description>Sans constructeur [JsonConstructor] : meme approche ; en cas d'echec, repli sur FormatterServices.GetUninitializedObject() puis population depuis le JSON.</description></item>
        /// </list>
        /// </para>
        /// </summary>
        public override TBase ReadJson(JsonReader reader, System.Type objectType, TBase existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            // A JSON null yields null. Any other non-object token makes JObject.Load throw.
            if (reader.TokenType == JsonToken.Null) return default;

            // 1. Charger l'objet racine tel quel.
            var jObj = JObject.Load(reader);

            // 2. Extraire le discriminant de l'objet.
            var discriminatorProp = _registry.DiscriminatorPropertyName;
            // This property lookup is case-sensitive, even though the discriminator value itself
            // is matched ignoring case.
            var discriminatorToken = jObj[discriminatorProp];
            var discriminator = discriminatorToken?.Value<string>();
            if (string.IsNullOrWhiteSpace(discriminator))
                throw new JsonSerializationException($"Champ '{discriminatorProp}' manquant pour le type {typeof(TBase).Name}.");

            // 3. Resoudre le type concret via le registre.
            if (!_registry.TryGet(discriminator, out System.Type concreteType))
                throw new JsonSerializationException($"Type inconnu pour '{discriminatorProp}={discriminator}' (base {typeof(TBase).Name}).");

            // 4. Serializer interne sans le converter polymorphe (evite la recursion infinie).
            var innerSerializer = CreateSerializerWithoutSelf(serializer);

            // 5. Detection de la presence d un constructeur marque [JsonConstructor].
            const System.Reflection.BindingFlags ctorFlags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            // Only constructors declared on the concrete type itself are inspected, so the
            // attribute on a base-class constructor is not seen.
            var ctors = concreteType.GetConstructors(ctorFlags);
            bool hasJsonConstructor = false;
            for (int i = 0; i < ctors.Length; i++)
            {
                if (ctors[i].GetCustomAttributes(typeof(JsonConstructorAttribute), inherit: false).Length > 0)
                {
                    hasJsonConstructor = true;
                    break;
                }
            }

            if (hasJsonConstructor)
            {
                // 6a. Constructeur [JsonConstructor] -> ToObject (utilise le constructeur, specs respectees).
                //     Serializer interne deja sans converter polymorphe -> pas de recursion infinie.
                return (TBase)jObj.ToObject(concreteType, innerSerializer);
            }

            // 6b. Pas de constructeur [JsonConstructor] : ToObject, puis repli sur une instance
            //     non initialisee peuplee depuis le JSON.
            //     Limite : dans le repli, les valeurs des initialisateurs de champ ne sont pas appliquees
            //     (FormatterServices.GetUninitializedObject ne les execute pas). Pour ce cas, preferer
            //     [JsonConstructor] sur le type concret.
            try
            {
                // Any failure of this call, whatever its cause, falls through to the
                // uninitialized-object path below.
                return (TBase)jObj.ToObject(concreteType, innerSerializer);
            }
            catch
            {
                // Repli : instance creee sans constructeur puis peuplee depuis le JSON.
                var uninit = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(concreteType);
                // Populate uses the outer serializer here. If it fails as well, that exception
                // propagates and the first one is lost.
                using (var jReader = jObj.CreateReader()) serializer.Populate(jReader, uninit);
                return (TBase)uninit;
            }
        }

        public override bool CanRead => true;
        public override bool CanWrite => true;
    }
}
