// Engine stand-in (Unity): JsonUtility with Unity's field rules, over System.Text.Json's JsonDocument.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> FieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly JsonDocumentOptions DocOptions = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            if (!IsComposite(obj.GetType())) return "{}";
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        internal static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (typeof(Object).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException($"Cannot deserialize JSON to new instances of type '{type.Name}.'");
            if (!IsComposite(type) || type.IsAbstract) throw new ArgumentException("JSON must represent an object type.");
            using var doc = Parse(json);
            object target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : CreateDefault(type);
            ReadInto(target, doc.RootElement, 0);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            using var doc = Parse(json);
            ReadInto(objectToOverwrite, doc.RootElement, 0);
        }

        static JsonDocument Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) throw new ArgumentException("JSON parse error: The document is empty.");
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, DocOptions); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                doc.Dispose();
                throw new ArgumentException("JSON must represent an object type.");
            }
            return doc;
        }

        // ---- which fields and types Unity's serializer sees ----

        static FieldInfo[] Fields(Type type) => FieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (var b = t; b != null && b != typeof(object) && b != typeof(ValueType) && !IsEngineObjectBase(b); b = b.BaseType)
                chain.Insert(0, b);
            var list = new List<FieldInfo>();
            foreach (var c in chain)
                foreach (var f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                    if (!IsSerializableType(f.FieldType, true)) continue;
                    list.Add(f);
                }
            return list.ToArray();
        });

        // Engine-side bases (Object, ScriptableObject, MonoBehaviour…) contribute no fields.
        static bool IsEngineObjectBase(Type t) => typeof(Object).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly;

        static bool IsSimple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];

        static bool IsComposite(Type t)
        {
            if (IsSimple(t) || t.IsArray || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            return t.Assembly != typeof(object).Assembly && (t.Namespace == null || !t.Namespace.StartsWith("System"));
        }

        static bool IsSerializableType(Type t, bool allowCollection)
        {
            if (t.IsPrimitive && t != typeof(IntPtr) && t != typeof(UIntPtr)) return true;
            if (t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), false);
            if (IsList(t)) return allowCollection && IsSerializableType(t.GetGenericArguments()[0], false);
            // ScriptableObject fields are kept and written as nested objects (null as null), and
            // fields of any other UnityEngine.Object type are dropped, whereas Unity writes every
            // UnityEngine.Object reference as an instance ID.
            if (typeof(ScriptableObject).IsAssignableFrom(t)) return !t.IsAbstract || t == typeof(ScriptableObject);
            if (typeof(Object).IsAssignableFrom(t)) return false;
            if (t.IsAbstract || t.IsInterface || !IsComposite(t)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CreateDefault(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing ----

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            var fields = depth > MaxDepth ? Array.Empty<FieldInfo>() : Fields(obj.GetType());
            if (fields.Length == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].FieldType, fields[i].GetValue(obj), pretty, depth + 1);
            }
            NewLine(sb, pretty, depth);
            sb.Append('}');
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty) sb.Append('\n').Append(' ', depth * 4);
        }

        static void WriteValue(StringBuilder sb, Type t, object v, bool pretty, int depth)
        {
            if (t == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (t == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (t == typeof(float)) { WriteNumber(sb, (float)v); return; }
            if (t == typeof(double)) { WriteNumber(sb, (double)v); return; }
            if (t == typeof(char)) { sb.Append((int)(char)v); return; }
            if (t.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (t.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (t.IsArray || IsList(t))
            {
                var et = ElementType(t);
                var items = (IList)v;
                if (items == null || items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    NewLine(sb, pretty, depth + 1);
                    WriteValue(sb, et, items[i], pretty, depth + 1);
                }
                NewLine(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(t))
            {
                if ((Object)v == null) sb.Append("null");
                else WriteObject(sb, v, pretty, depth);
                return;
            }
            WriteObject(sb, v ?? CreateDefault(t), pretty, depth);
        }

        static void WriteNumber(StringBuilder sb, double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) d = 0;
            sb.Append(d.ToString("R", CultureInfo.InvariantCulture));
        }

        static void WriteNumber(StringBuilder sb, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) f = 0f;
            sb.Append(f.ToString("R", CultureInfo.InvariantCulture));
        }

        internal static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        // ---- reading (absent keys and nulls keep the current value) ----

        static void ReadInto(object target, JsonElement obj, int depth)
        {
            if (depth > MaxDepth) return;
            foreach (var f in Fields(target.GetType()))
            {
                if (!obj.TryGetProperty(f.Name, out var e)) continue;
                if (TryRead(f.FieldType, e, f.GetValue(target), depth, out object v)) f.SetValue(target, v);
            }
        }

        static bool TryRead(Type t, JsonElement e, object existing, int depth, out object result)
        {
            result = null;
            var k = e.ValueKind;
            if (k == JsonValueKind.Null || k == JsonValueKind.Undefined) return false;
            if (t == typeof(string))
            {
                if (k == JsonValueKind.String) result = e.GetString();
                else if (k == JsonValueKind.Number || k == JsonValueKind.True || k == JsonValueKind.False) result = e.GetRawText();
                else return false;
                return true;
            }
            if (t == typeof(bool))
            {
                if (k == JsonValueKind.True || k == JsonValueKind.False) result = k == JsonValueKind.True;
                else if (k == JsonValueKind.Number) result = e.GetDouble() != 0;
                else return false;
                return true;
            }
            if (t.IsEnum)
            {
                if (k == JsonValueKind.Number && e.TryGetInt64(out long n)) { result = Enum.ToObject(t, n); return true; }
                // Enum names, matched case-insensitively, are accepted here as well as numbers;
                // Unity reads enums only from their numeric value.
                if (k == JsonValueKind.String && Enum.TryParse(t, e.GetString(), true, out object ev)) { result = ev; return true; }
                return false;
            }
            if (t.IsPrimitive)
            {
                double d;
                if (k == JsonValueKind.Number) d = e.GetDouble();
                else if (k == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) { }
                else return false;
                try
                {
                    if (t == typeof(float)) result = (float)d;
                    else if (t == typeof(double)) result = d;
                    else if (t == typeof(long) && k == JsonValueKind.Number && e.TryGetInt64(out long l)) result = l;
                    else if (t == typeof(ulong) && k == JsonValueKind.Number && e.TryGetUInt64(out ulong ul)) result = ul;
                    else if (t == typeof(char)) result = (char)(int)d;
                    else result = Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
                }
                catch (OverflowException) { return false; }
                return true;
            }
            if (t.IsArray || IsList(t))
            {
                if (k != JsonValueKind.Array) return false;
                var et = ElementType(t);
                var items = new List<object>();
                foreach (var item in e.EnumerateArray())
                    items.Add(TryRead(et, item, null, depth + 1, out object iv) ? iv : DefaultElement(et));
                if (t.IsArray)
                {
                    var arr = Array.CreateInstance(et, items.Count);
                    for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                    result = arr;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (var item in items) list.Add(item);
                    result = list;
                }
                return true;
            }
            if (k != JsonValueKind.Object) return false;
            if (typeof(ScriptableObject).IsAssignableFrom(t))
            {
                var so = existing as ScriptableObject;
                if (so == null) so = ScriptableObject.CreateInstance(t);
                if (so == null) return false;
                ReadInto(so, e, depth + 1);
                result = so;
                return true;
            }
            object target = existing ?? CreateDefault(t);
            ReadInto(target, e, depth + 1);
            result = target;
            return true;
        }

        static object DefaultElement(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return null;
            return CreateDefault(t);
        }
    }
}
