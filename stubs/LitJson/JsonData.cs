// Replacement for LitJson (not served by NuGet here): the members the client calls, with parsing and writing
// handed to System.Text.Json. A JSON null, or a key that is not there, reads back as null.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace LitJson
{
    public class JsonException : Exception
    {
        public JsonException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public static class JsonMapper
    {
        public static JsonData ToObject(string json)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    return JsonData.From(doc.RootElement);
            }
            catch (System.Text.Json.JsonException e)
            {
                throw new JsonException(e.Message, e);
            }
        }
    }

    // An object (keys in order), an array, or a string, number or bool; new JsonData() becomes an object or
    // an array on its first use as one.
    public class JsonData : IList, IDictionary
    {
        object value;
        OrderedDictionary dict;
        List<JsonData> list;

        public JsonData()
        {
        }

        public JsonData(object value)
        {
            this.value = value;
        }

        internal static JsonData From(JsonElement e)
        {
            var data = new JsonData();
            switch (e.ValueKind)
            {
                case JsonValueKind.Object:
                    data.dict = new OrderedDictionary();
                    foreach (JsonProperty p in e.EnumerateObject())
                        data.dict[p.Name] = From(p.Value);
                    break;
                case JsonValueKind.Array:
                    data.list = new List<JsonData>();
                    foreach (JsonElement item in e.EnumerateArray())
                        data.list.Add(From(item));
                    break;
                case JsonValueKind.String:
                    data.value = e.GetString();
                    break;
                case JsonValueKind.Number:
                    data.value = e.TryGetInt32(out int i) ? i : e.TryGetInt64(out long l) ? l : (object)e.GetDouble();
                    break;
                case JsonValueKind.Null:
                    return null;
                default:
                    data.value = e.GetBoolean();
                    break;
            }
            return data;
        }

        OrderedDictionary Dict => dict ??= new OrderedDictionary();
        List<JsonData> List => list ??= new List<JsonData>();

        public JsonData this[string key]
        {
            // A missing key reads as null here, whereas LitJson's indexer throws
            // KeyNotFoundException.
            get => (JsonData)Dict[key];
            set => Dict[key] = value;
        }

        public JsonData this[int index]
        {
            get => List[index];
            set => List[index] = value;
        }

        public static implicit operator JsonData(int data) => new JsonData(data);
        public static implicit operator JsonData(string data) => new JsonData(data);
        public static implicit operator JsonData(bool data) => new JsonData(data);
        /// <summary>
        /// Converts any numeric or numeric-string value, whereas LitJson throws
        /// InvalidCastException unless the value holds an int.
        /// </summary>
        public static explicit operator int(JsonData data) => Convert.ToInt32(data.value, CultureInfo.InvariantCulture);
        public static explicit operator string(JsonData data) => (string)data.value;
        public static explicit operator bool(JsonData data) => (bool)data.value;

        /// <summary>
        /// A string, number, bool or fresh instance counts 0 here, whereas LitJson throws
        /// InvalidOperationException for anything that is not a list or object.
        /// </summary>
        public int Count => dict?.Count ?? list?.Count ?? 0;
        public ICollection Keys => Dict.Keys;

        public bool ContainsKey(string key)
        {
            return Dict.Contains(key);
        }

        // Makes this an array.
        public int Add(object item)
        {
            List.Add(item as JsonData ?? new JsonData(item));
            return list.Count - 1;
        }

        // A key of an object, or the item itself of an array.
        public void Remove(object obj)
        {
            if (list != null)
                list.Remove((JsonData)obj);
            else
                Dict.Remove(obj);
        }

        public void Clear()
        {
            dict?.Clear();
            list?.Clear();
        }

        public string ToJson()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new Utf8JsonWriter(stream))
                    Write(writer, this);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        static void Write(Utf8JsonWriter w, JsonData data)
        {
            if (data?.dict != null)
            {
                w.WriteStartObject();
                foreach (DictionaryEntry entry in data.dict)
                {
                    w.WritePropertyName((string)entry.Key);
                    Write(w, (JsonData)entry.Value);
                }
                w.WriteEndObject();
            }
            else if (data?.list != null)
            {
                w.WriteStartArray();
                data.list.ForEach(item => Write(w, item));
                w.WriteEndArray();
            }
            else if (data?.value is string s)
                w.WriteStringValue(s);
            else if (data?.value is bool b)
                w.WriteBooleanValue(b);
            else if (data?.value == null)
                w.WriteNullValue();
            else
                w.WriteRawValue(Convert.ToString(data.value, CultureInfo.InvariantCulture));
        }

        // A string's own text, a number's digits; an object or array as its JSON.
        public override string ToString()
        {
            // LitJson gives the fixed texts "JsonData object" and "JsonData array" here instead of
            // their JSON.
            return dict != null || list != null ? ToJson() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        object IList.this[int index] { get => this[index]; set => this[index] = (JsonData)value; }
        object IDictionary.this[object key] { get => Dict[key]; set => Dict[key] = value; }
        ICollection IDictionary.Values => Dict.Values;
        bool IList.IsFixedSize => false;
        bool IList.IsReadOnly => false;
        bool IDictionary.IsFixedSize => false;
        bool IDictionary.IsReadOnly => false;
        bool ICollection.IsSynchronized => false;
        object ICollection.SyncRoot => this;
        bool IList.Contains(object item) => List.Contains((JsonData)item);
        int IList.IndexOf(object item) => List.IndexOf((JsonData)item);
        void IList.Insert(int index, object item) => List.Insert(index, (JsonData)item);
        void IList.RemoveAt(int index) => List.RemoveAt(index);
        bool IDictionary.Contains(object key) => Dict.Contains(key);
        void IDictionary.Add(object key, object item) => Dict.Add(key, item);
        void ICollection.CopyTo(Array array, int index) => ((ICollection)list ?? Dict).CopyTo(array, index);
        IDictionaryEnumerator IDictionary.GetEnumerator() => Dict.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => list != null ? list.GetEnumerator() : Dict.GetEnumerator();
    }
}
