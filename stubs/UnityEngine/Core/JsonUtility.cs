// Stand-in for Unity's JsonUtility: Unity's serialisation rules (fields, not properties) carried out by Newtonsoft.Json. Part of the engine stand-in (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// What Unity serialises: public fields and [SerializeField] private ones (not static, readonly
    /// or [NonSerialized]) whose type is a primitive, string, enum, engine struct, engine object,
    /// [Serializable] class or struct, or a one-level array/List of those. Properties, dictionaries
    /// and Newtonsoft's own attributes are ignored. Null strings and lists are written as "" and [],
    /// and pretty output is indented by four spaces, as Unity writes them.
    /// </summary>
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings _settings = new JsonSerializerSettings
        {
            ContractResolver = new UnityContractResolver(),
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            MissingMemberHandling = MissingMemberHandling.Ignore,
            NullValueHandling = NullValueHandling.Include,
            TypeNameHandling = TypeNameHandling.None,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Double,
        };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var serializer = JsonSerializer.Create(_settings);
            using var sw = new StringWriter(System.Globalization.CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(sw))
            {
                writer.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                writer.Indentation = 4;
                serializer.Serialize(writer, obj, obj.GetType());
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            CheckNotEmpty(json);
            return JsonConvert.DeserializeObject<T>(json, _settings);
        }

        /// <summary>Fills an existing object; fields the JSON doesn't name keep their values.</summary>
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            CheckNotEmpty(json);
            JsonConvert.PopulateObject(json, objectToOverwrite, _settings);
        }

        private static void CheckNotEmpty(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
        }

        private sealed class UnityContractResolver : DefaultContractResolver
        {
            protected override JsonContract CreateContract(Type objectType)
            {
                // Engine objects and plain serialisable types are all written field by field,
                // whatever interfaces they implement (Transform is IEnumerable, for instance).
                JsonContract contract = IsCollection(objectType) || IsSimple(objectType)
                    ? base.CreateContract(objectType)
                    : CreateObjectContract(objectType);
                // Unity knows nothing of [JsonConverter] (an enum is written as its number).
                contract.Converter = null;
                return contract;
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (contract.DefaultCreator == null && !objectType.IsAbstract && !objectType.IsInterface)
                {
                    // Unity builds objects without calling a constructor when there is no default one.
                    contract.DefaultCreator = () => RuntimeHelpers.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                }
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                var props = new List<JsonProperty>();
                var seen = new HashSet<string>();
                // Most derived first, so a field hiding a base one wins.
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (!IsSerializedField(f) || !seen.Add(f.Name)) continue;
                        JsonProperty p = base.CreateProperty(f, memberSerialization);
                        p.PropertyName = f.Name;
                        p.UnderlyingName = f.Name;
                        p.Readable = true;
                        p.Writable = true;
                        p.Ignored = false;
                        p.Required = Required.Default;
                        p.DefaultValueHandling = DefaultValueHandling.Include;
                        p.NullValueHandling = NullValueHandling.Include;
                        p.Converter = typeof(Object).IsAssignableFrom(f.FieldType) ? new EngineObjectConverter() : null;
                        Type element = f.FieldType.IsArray ? f.FieldType.GetElementType()
                            : f.FieldType.IsGenericType ? f.FieldType.GetGenericArguments()[0] : null;
                        p.ItemConverter = element != null && typeof(Object).IsAssignableFrom(element) ? new EngineObjectConverter() : null;
                        p.ShouldSerialize = null;
                        p.ShouldDeserialize = null;
                        p.TypeNameHandling = null;
                        p.ValueProvider = new UnityValueProvider(f, p.ValueProvider);
                        props.Add(p);
                    }
                }
                return props;
            }

            private static bool IsSerializedField(FieldInfo f)
            {
                if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute))) return false;
                if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) return false;
                return IsSerializableType(f.FieldType, true);
            }

            private static bool IsSerializableType(Type t, bool allowCollection)
            {
                if (IsSimple(t)) return true;
                if (typeof(Object).IsAssignableFrom(t)) return true;
                if (allowCollection)
                {
                    if (t.IsArray && t.GetArrayRank() == 1) return IsSerializableType(t.GetElementType(), false);
                    if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], false);
                }
                if (t.IsAbstract || t.IsInterface || t.IsArray || t.IsPointer || t.IsGenericTypeDefinition) return false;
                if (t.Namespace != null && t.Namespace.StartsWith("UnityEngine") && t.IsValueType) return true;
                // System types ([Serializable] Dictionary, DateTime...) are not Unity-serialisable.
                if (t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."))) return false;
                return t.IsDefined(typeof(SerializableAttribute), false);
            }

            private static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

            private static bool IsCollection(Type t) =>
                (t.IsArray) || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>));
        }

        /// <summary>Reads and writes the field; a null string or list is written as Unity writes it.</summary>
        private sealed class UnityValueProvider : IValueProvider
        {
            private readonly FieldInfo _field;
            private readonly IValueProvider _inner;

            public UnityValueProvider(FieldInfo field, IValueProvider inner)
            {
                _field = field;
                _inner = inner;
            }

            public object GetValue(object target)
            {
                object v = _inner.GetValue(target);
                if (v != null) return v;
                Type t = _field.FieldType;
                if (t == typeof(string)) return "";
                if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
                if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Activator.CreateInstance(t);
                return null;
            }

            public void SetValue(object target, object value) => _inner.SetValue(target, value);
        }

        /// <summary>
        /// Engine objects are references, not values: written as {"instanceID":n} like Unity. Read
        /// back, an instance id finds the live object and a string is a Resources path (how a
        /// ScriptableObject's JSON names its fonts and textures).
        /// </summary>
        private sealed class EngineObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => typeof(Object).IsAssignableFrom(objectType);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteStartObject();
                writer.WritePropertyName("instanceID");
                writer.WriteValue(value is Object o && o ? o._instanceId : 0);
                writer.WriteEndObject();
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                switch (reader.TokenType)
                {
                    case JsonToken.Null:
                        return null;
                    case JsonToken.String:
                        return Resources.Load((string)reader.Value, objectType);
                    case JsonToken.StartObject:
                        var obj = Newtonsoft.Json.Linq.JObject.Load(reader);
                        int id = obj.Value<int?>("instanceID") ?? 0;
                        foreach (GameObject go in EngineLoop.AllGameObjects())
                        {
                            if (go._instanceId == id && objectType.IsInstanceOfType(go)) return go;
                            foreach (Component c in go._components)
                            {
                                if (c._instanceId == id && objectType.IsInstanceOfType(c)) return c;
                            }
                        }
                        return null;
                    default:
                        reader.Skip();
                        return null;
                }
            }
        }
    }
}
