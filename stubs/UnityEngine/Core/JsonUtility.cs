// Stand-in for the Unity engine (it can't be had here): JsonUtility with Unity's field rules over System.Text.Json, holding only what the client calls.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || IsList(t)) return "{}";
            using var ms = new MemoryStream();
            using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                WriteObject(w, obj, t);
            return System.Text.Encoding.UTF8.GetString(ms.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type)) throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            using var doc = Parse(json);
            var obj = NewInstance(type);
            ReadInto(doc.RootElement, ref obj, type);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            // A null target returns quietly here, while Unity throws ArgumentNullException for it.
            if (string.IsNullOrEmpty(json) || objectToOverwrite == null) return;
            using var doc = Parse(json);
            var obj = objectToOverwrite;
            ReadInto(doc.RootElement, ref obj, obj.GetType());
        }

        static JsonDocument Parse(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) { doc.Dispose(); throw new ArgumentException("JSON must represent an object type."); }
                return doc;
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool IsSerializableType(Type t, bool inCollection = false)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return false;
            var el = ElementType(t);
            if (el != null) return !inCollection && (t.IsArray ? t.GetArrayRank() == 1 : true) && IsSerializableType(el, true);
            if (t.Assembly == typeof(object).Assembly) return false;
            if (t.Assembly == typeof(Object).Assembly && t.IsValueType) return true;
            if (t.IsAbstract || t.IsInterface) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t);
        }

        static FieldInfo[] Fields(Type type) => s_fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var k = t; k != null && k != typeof(object) && k != typeof(ValueType); k = k.BaseType)
            {
                if (k.Assembly == typeof(Object).Assembly && typeof(Object).IsAssignableFrom(k)) break;
                chain.Insert(0, k);
            }
            var list = new List<FieldInfo>();
            foreach (var k in chain)
                foreach (var f in k.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (f.Name.Contains('<')) continue;
                    if (!IsSerializableType(f.FieldType)) continue;
                    list.Add(f);
                }
            return list.ToArray();
        });

        static object NewInstance(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t)
        {
            w.WriteStartObject();
            foreach (var f in Fields(t))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(float)) { WriteFloat(w, (float)v); return; }
            if (t == typeof(double)) { var d = (double)v; if (double.IsFinite(d)) w.WriteRawValue(d.ToString("R", CultureInfo.InvariantCulture)); else w.WriteNumberValue(0); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t == typeof(decimal)) { w.WriteNumberValue((decimal)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            var el = ElementType(t);
            if (el != null)
            {
                w.WriteStartArray();
                if (v is IEnumerable e) foreach (var item in e) WriteValue(w, item ?? NewInstance(el), el);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? NewInstance(t), t);
        }

        static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (!float.IsFinite(f)) { w.WriteNumberValue(0); return; }
            w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
        }

        static void ReadInto(JsonElement e, ref object obj, Type t)
        {
            if (e.ValueKind != JsonValueKind.Object) return;
            foreach (var f in Fields(t))
            {
                if (!e.TryGetProperty(f.Name, out var pe)) continue;
                var cur = f.GetValue(obj);
                if (TryRead(pe, f.FieldType, cur, out var val)) f.SetValue(obj, val);
            }
        }

        static bool TryRead(JsonElement e, Type t, object current, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) { value = e.GetString(); return true; }
                    if (e.ValueKind == JsonValueKind.Number || e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) { value = e.GetRawText(); return true; }
                    return false;
                }
                if (t == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) { value = e.GetBoolean(); return true; }
                    if (e.ValueKind == JsonValueKind.Number) { value = e.GetDouble() != 0; return true; }
                    return false;
                }
                if (t.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) { value = Enum.ToObject(t, e.TryGetInt64(out var l) ? l : (long)e.GetDouble()); return true; }
                    if (e.ValueKind == JsonValueKind.String && Enum.TryParse(t, e.GetString(), true, out var ev)) { value = ev; return true; }
                    return false;
                }
                if (t.IsPrimitive || t == typeof(decimal))
                {
                    if (e.ValueKind != JsonValueKind.Number) return false;
                    if (t == typeof(float)) value = (float)e.GetDouble();
                    else if (t == typeof(double)) value = e.GetDouble();
                    else if (t == typeof(decimal)) value = e.GetDecimal();
                    else if (t == typeof(ulong)) value = e.TryGetUInt64(out var u) ? u : (ulong)e.GetDouble();
                    else if (t == typeof(char)) value = (char)e.GetInt32();
                    else value = Convert.ChangeType(e.TryGetInt64(out var l) ? l : (long)Math.Truncate(e.GetDouble()), t, CultureInfo.InvariantCulture);
                    return true;
                }
                var el = ElementType(t);
                if (el != null)
                {
                    if (e.ValueKind != JsonValueKind.Array) return false;
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray()) items.Add(TryRead(item, el, null, out var iv) ? iv : NewInstance(el));
                    if (t.IsArray) { var arr = Array.CreateInstance(el, items.Count); for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i); value = arr; }
                    else { var list = (IList)Activator.CreateInstance(t); foreach (var i in items) list.Add(i); value = list; }
                    return true;
                }
                if (e.ValueKind != JsonValueKind.Object) return false;
                var obj = current ?? NewInstance(t);
                ReadInto(e, ref obj, t);
                value = obj;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidOperationException) { return false; }
        }
    }
}
