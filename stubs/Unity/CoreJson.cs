// Stand-in for the Unity API (UnityEngine): JsonUtility over the public fields of serializable types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default;
            // Any type is created here through its constructor, MonoBehaviour and ScriptableObject
            // types included, whereas Unity's FromJson throws for those types and asks for
            // FromJsonOverwrite instead.
            object obj = Activator.CreateInstance(typeof(T), true);
            obj = ReadObject(Parse(json), obj);
            return (T)obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json)) return;
            if (objectToOverwrite == null) throw new ArgumentException("objectToOverwrite is null");
            ReadObject(Parse(json), objectToOverwrite);
        }

        static JsonElement Parse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return doc.RootElement.Clone();
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        // The fields Unity serializes: public, instance, not readonly or [NonSerialized], of a serializable type; base class first.
        static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out var found)) return found;
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            var list = new List<FieldInfo>();
            foreach (var t in chain)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType)) list.Add(f);
            found = list.ToArray();
            s_fields.Add(type, found);
            return found;
        }

        static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Serializable(t.GetGenericArguments()[0]);
            // Fields that hold a UnityEngine.Object are skipped here, whereas Unity's JsonUtility
            // writes such references as an object carrying the instance ID.
            if (typeof(Object).IsAssignableFrom(t) || typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            if (t.Assembly == typeof(Object).Assembly) return t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        // ---- writing ----

        static void Indent(StringBuilder sb, bool pretty, int depth)
        {
            if (!pretty) return;
            sb.Append('\n');
            sb.Append(' ', depth * 4);
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            var fields = Fields(obj.GetType());
            if (fields.Length == 0) { sb.Append("{}"); return; }
            sb.Append('{');
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append(',');
                Indent(sb, pretty, depth + 1);
                WriteString(sb, fields[i].Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, fields[i].GetValue(obj), fields[i].FieldType, pretty, depth + 1);
            }
            Indent(sb, pretty, depth);
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int depth)
        {
            if (type == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (type == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (type == typeof(float)) { WriteNumber(sb, ((float)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type == typeof(double)) { WriteNumber(sb, ((double)v).ToString("R", CultureInfo.InvariantCulture)); return; }
            if (type.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); return; }
            if (type.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (type.IsArray || type.IsGenericType)
            {
                var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = (IList)v;
                if (items == null || items.Count == 0) { sb.Append("[]"); return; }
                sb.Append('[');
                for (int i = 0; i < items.Count; i++)
                {
                    if (i > 0) sb.Append(',');
                    Indent(sb, pretty, depth + 1);
                    WriteValue(sb, items[i], element, pretty, depth + 1);
                }
                Indent(sb, pretty, depth);
                sb.Append(']');
                return;
            }
            WriteObject(sb, v ?? Activator.CreateInstance(type, true), pretty, depth);
        }

        static void WriteNumber(StringBuilder sb, string s)
        {
            sb.Append(s);
            if (s.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I' }) < 0) sb.Append(".0");
        }

        static void WriteString(StringBuilder sb, string s)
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

        // ---- reading ----

        static object ReadObject(JsonElement e, object target)
        {
            foreach (var f in Fields(target.GetType()))
            {
                if (!e.TryGetProperty(f.Name, out var value) || value.ValueKind == JsonValueKind.Null) continue;
                var read = ReadValue(value, f.FieldType, f.GetValue(target), out bool ok);
                if (ok) f.SetValue(target, read);
            }
            return target;
        }

        static object ReadValue(JsonElement e, Type type, object existing, out bool ok)
        {
            ok = true;
            try
            {
                if (type == typeof(string))
                {
                    if (e.ValueKind == JsonValueKind.String) return e.GetString();
                    ok = false; return null;
                }
                if (type == typeof(bool))
                {
                    if (e.ValueKind == JsonValueKind.True || e.ValueKind == JsonValueKind.False) return e.GetBoolean();
                    if (e.ValueKind == JsonValueKind.Number) return e.GetDouble() != 0;
                    ok = false; return null;
                }
                if (type.IsEnum)
                {
                    if (e.ValueKind == JsonValueKind.Number) return Enum.ToObject(type, e.TryGetInt64(out var n) ? n : (long)e.GetDouble());
                    if (e.ValueKind == JsonValueKind.String && Enum.TryParse(type, e.GetString(), out var named)) return named;
                    ok = false; return null;
                }
                if (type.IsPrimitive)
                {
                    if (e.ValueKind != JsonValueKind.Number) { ok = false; return null; }
                    if (type == typeof(float)) return (float)e.GetDouble();
                    if (type == typeof(double)) return e.GetDouble();
                    object number = e.TryGetInt64(out var whole) ? whole : (object)(long)e.GetDouble();
                    if (type == typeof(ulong) && e.TryGetUInt64(out var big)) return big;
                    return Convert.ChangeType(number, type, CultureInfo.InvariantCulture);
                }
                if (type.IsArray || type.IsGenericType)
                {
                    if (e.ValueKind != JsonValueKind.Array) { ok = false; return null; }
                    var element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    var items = new List<object>();
                    foreach (var item in e.EnumerateArray())
                    {
                        var read = item.ValueKind == JsonValueKind.Null ? null : ReadValue(item, element, null, out bool itemOk);
                        items.Add(read ?? Default(element));
                    }
                    if (type.IsArray)
                    {
                        var array = Array.CreateInstance(element, items.Count);
                        for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                        return array;
                    }
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (var item in items) list.Add(item);
                    return list;
                }
                if (e.ValueKind != JsonValueKind.Object) { ok = false; return null; }
                return ReadObject(e, existing ?? Activator.CreateInstance(type, true));
            }
            catch (FormatException) { ok = false; return null; }
            catch (OverflowException) { ok = false; return null; }
            catch (InvalidCastException) { ok = false; return null; }
        }

        static object Default(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.IsArray || t.IsGenericType) return null;
            return Activator.CreateInstance(t, true);
        }
    }
}
