// Stand-in for the Unity engine (headless): RequireComponent, TextAsset and JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type requiredComponent) { types = new[] { requiredComponent }; }
    }

    public class TextAsset : Object
    {
        internal readonly byte[] bytes;
        internal TextAsset(byte[] bytes) { this.bytes = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(bytes);
    }

    // Fills the public fields of T from JSON by name, as Unity's does: unknown keys are skipped, missing ones keep defaults.
    public static class JsonUtility
    {
        public static T FromJson<T>(string json)
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
            return (T)Read(doc.RootElement, typeof(T));
        }

        static object Read(JsonElement e, Type t)
        {
            var k = e.ValueKind;
            if (k == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t == typeof(string)) return k == JsonValueKind.String ? e.GetString() : e.GetRawText();
            if (t == typeof(bool)) return k == JsonValueKind.True || k == JsonValueKind.Number && e.GetDouble() != 0;
            if (t.IsEnum) return Enum.ToObject(t, k == JsonValueKind.Number ? (object)e.GetInt64() : 0);
            if (t.IsPrimitive || t == typeof(decimal))
                return k == JsonValueKind.Number ? Convert.ChangeType(e.GetDouble(), t) : Activator.CreateInstance(t);
            if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(et));
                if (k == JsonValueKind.Array) foreach (var x in e.EnumerateArray()) list.Add(Read(x, et));
                if (!t.IsArray) return list;
                var arr = Array.CreateInstance(et, list.Count);
                list.CopyTo(arr, 0);
                return arr;
            }
            var o = Activator.CreateInstance(t, true);
            if (k != JsonValueKind.Object) return o;
            foreach (var p in e.EnumerateObject())
            {
                // Only public fields are filled here, while Unity also fills non-public fields
                // marked SerializeField.
                var f = t.GetField(p.Name, BindingFlags.Instance | BindingFlags.Public);
                if (f != null && !f.IsInitOnly) f.SetValue(o, Read(p.Value, f.FieldType));
            }
            return o;
        }
    }
}
