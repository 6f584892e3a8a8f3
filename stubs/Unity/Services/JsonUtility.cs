// Stand-in for the Unity engine: JsonUtility (field-only JSON of [Serializable] types), parsed by Newtonsoft.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    /// <summary>
    /// JSON of serialized fields, as the engine does it: public and [SerializeField] instance fields
    /// (not [NonSerialized], readonly or const) of primitive, string, enum, one-dimensional array,
    /// List, [Serializable] class/struct and engine struct types; properties and object references are
    /// not written. Writing never emits null: a null string is "", a null list is [], a null nested
    /// object is written with its defaults. Reading creates the object with its constructor, so
    /// fields absent from the text keep their initializers; malformed text throws ArgumentException.
    /// </summary>
    public static class JsonUtility
    {
        private const int MaxDepth = 10;
        private static readonly ConcurrentDictionary<Type, FieldInfo[]> _fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = new JsonTextWriter(text))
                WriteObject(writer, obj, obj.GetType(), 0);
            return text.ToString();
        }

        public static T FromJson<T>(string json)
        {
            var type = typeof(T);
            if (string.IsNullOrEmpty(json)) return default;
            if (typeof(Object).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            JToken token;
            try { token = Parse(json); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            if (!(token is JObject obj)) throw new ArgumentException("JSON must represent an object type.");
            var result = Create(type);
            Populate(obj, result, type);
            return (T)result;
        }

        /// <summary>Parses one JSON value (strings stay strings, never dates); text after it throws.</summary>
        internal static JToken Parse(string text)
        {
            using (var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None })
            {
                var token = JToken.ReadFrom(reader);
                while (reader.Read())
                    if (reader.TokenType != JsonToken.Comment) throw new JsonReaderException("Unexpected text after the JSON value.");
                return token;
            }
        }

        private static void WriteObject(JsonWriter writer, object value, Type type, int depth)
        {
            writer.WriteStartObject();
            foreach (var field in Fields(type))
            {
                if (depth >= MaxDepth && IsComposite(ElementOrSelf(field.FieldType))) continue;
                writer.WritePropertyName(field.Name);
                WriteValue(writer, field.GetValue(value), field.FieldType, depth + 1);
            }
            writer.WriteEndObject();
        }

        private static void WriteValue(JsonWriter writer, object value, Type type, int depth)
        {
            if (type == typeof(string)) writer.WriteValue((string)value ?? "");
            else if (type == typeof(bool)) writer.WriteValue((bool)value);
            else if (type == typeof(float)) writer.WriteValue((float)value);
            else if (type.IsPrimitive || type.IsEnum) writer.WriteValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            else if (type.IsArray || IsList(type))
            {
                writer.WriteStartArray();
                var element = ElementOrSelf(type);
                if (value != null)
                    foreach (var item in (IEnumerable)value) WriteValue(writer, item, element, depth);
                writer.WriteEndArray();
            }
            else WriteObject(writer, value ?? Create(type), type, depth);
        }

        private static void Populate(JObject obj, object target, Type type)
        {
            foreach (var field in Fields(type))
                if (obj.TryGetValue(field.Name, out var token) && TryRead(token, field.FieldType, field.GetValue(target), out var value))
                    field.SetValue(target, value);
        }

        /// <summary>Converts a token to the type; a token of the wrong kind leaves the field as it is.</summary>
        private static bool TryRead(JToken token, Type type, object existing, out object value)
        {
            value = null;
            if (token.Type == JTokenType.Null) return !type.IsValueType;
            if (type == typeof(string))
            {
                if (token.Type != JTokenType.String) return false;
                value = (string)token;
                return true;
            }
            if (type == typeof(bool))
            {
                if (token.Type != JTokenType.Boolean && token.Type != JTokenType.Integer) return false;
                value = token.Type == JTokenType.Boolean ? (bool)token : (long)token != 0;
                return true;
            }
            if (type.IsEnum)
            {
                if (token.Type == JTokenType.Integer) value = Enum.ToObject(type, (long)token);
                else if (token.Type == JTokenType.String && Enum.TryParse(type, (string)token, true, out var named)) value = named;
                return value != null;
            }
            if (type.IsPrimitive)
            {
                if (token.Type != JTokenType.Integer && token.Type != JTokenType.Float) return false;
                try { value = Convert.ChangeType(((JValue)token).Value, type, CultureInfo.InvariantCulture); }
                catch (Exception e) when (e is OverflowException || e is InvalidCastException) { return false; }
                return true;
            }
            if (type.IsArray || IsList(type))
            {
                if (!(token is JArray array)) return false;
                var element = ElementOrSelf(type);
                var items = type.IsArray ? Array.CreateInstance(element, array.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < array.Count; i++)
                {
                    var item = TryRead(array[i], element, null, out var read) ? read : element.IsValueType ? Activator.CreateInstance(element) : null;
                    if (type.IsArray) items[i] = item;
                    else items.Add(item);
                }
                value = items;
                return true;
            }
            if (!(token is JObject obj)) return false;
            value = existing ?? Create(type);
            Populate(obj, value, type);
            return true;
        }

        private static FieldInfo[] Fields(Type type) => _fields.GetOrAdd(type, t =>
        {
            var result = new List<FieldInfo>();
            for (var level = t; level != null && level != typeof(object) && level != typeof(ValueType); level = level.BaseType)
            {
                var own = new List<FieldInfo>();
                foreach (var f in level.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(NonSerializedAttribute), false) && !f.IsInitOnly && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        own.Add(f);
                result.InsertRange(0, own);
            }
            return result.ToArray();
        });

        private static bool IsSerializable(Type type)
        {
            if (type.IsArray) return type.GetArrayRank() == 1 && IsElement(type.GetElementType());
            if (IsList(type)) return IsElement(type.GetGenericArguments()[0]);
            // Fields holding engine objects are not written here, where Unity writes them as
            // {"instanceID": ...}.
            return type == typeof(string) || type.IsEnum || type.IsPrimitive && type != typeof(IntPtr) && type != typeof(UIntPtr) || IsComposite(type);
        }

        private static bool IsElement(Type type) => !type.IsArray && !IsList(type) && IsSerializable(type);

        /// <summary>A [Serializable] class or struct of the game, or an engine struct such as Vector2.</summary>
        private static bool IsComposite(Type type) =>
            !type.IsPrimitive && !type.IsEnum && !type.IsAbstract && !type.IsArray && !IsList(type) && type.Assembly != typeof(object).Assembly
            && !typeof(Object).IsAssignableFrom(type) && !typeof(Delegate).IsAssignableFrom(type)
            && (type.IsDefined(typeof(SerializableAttribute), false) || type.IsValueType && type.Namespace == "UnityEngine");

        internal static bool IsList(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);

        private static Type ElementOrSelf(Type type) => type.IsArray ? type.GetElementType() : IsList(type) ? type.GetGenericArguments()[0] : type;

        private static object Create(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
        }
    }
}
