// Stand-in for the host's JSON context (JalviRel.Serialization), over System.Text.Json.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace JalviRel.Serialization
{
    /// <summary>
    /// Leaves a property out of the JSON that JsonContext writes and reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class JsonIgnoreAttribute : Attribute
    {
    }

    public enum JsonType
    {
        Object,
        Array,
        String,
        Number,
        Boolean,
        Null,
    }

    public interface IJsonObject
    {
        bool IsArray { get; }
        JsonType Type { get; }
        bool PropertyExist(string name);
        IJsonObject this[string name] { get; }
    }

    public interface IJsonArray : IJsonObject, IEnumerable<IJsonObject>
    {
    }

    public interface IJsonBuilder
    {
        void AddValue(string name, string value);
    }

    public interface IJsonContext
    {
        string Serialize(object value);
        T Deserialize<T>(string json);
        IJsonBuilder CreateJsonBuilder();
        IJsonObject Parse(string json);
    }

    public class JsonContext : IJsonContext
    {
        private static readonly JsonSerializerOptions options = new JsonSerializerOptions
        {
            TypeInfoResolver = new DefaultJsonTypeInfoResolver
            {
                Modifiers =
                {
                    info =>
                    {
                        foreach (var prop in info.Properties.Where(p => p.AttributeProvider != null && p.AttributeProvider.IsDefined(typeof(JsonIgnoreAttribute), true)).ToList())
                        {
                            info.Properties.Remove(prop);
                        }
                    }
                }
            }
        };

        public string Serialize(object value)
        {
            return JsonSerializer.Serialize(value, value.GetType(), options);
        }

        public T Deserialize<T>(string json)
        {
            return JsonSerializer.Deserialize<T>(json, options);
        }

        public IJsonBuilder CreateJsonBuilder()
        {
            return new JsonBuilder();
        }

        public IJsonObject Parse(string json)
        {
            return JsonValueObject.Wrap(JsonNode.Parse(json));
        }

        private class JsonBuilder : IJsonBuilder
        {
            private readonly JsonObject root = new JsonObject();

            public void AddValue(string name, string value)
            {
                root[name] = value;
            }

            public override string ToString()
            {
                return root.ToJsonString();
            }
        }

        private class JsonValueObject : IJsonArray
        {
            private readonly JsonNode node;

            private JsonValueObject(JsonNode node)
            {
                this.node = node;
            }

            public static IJsonObject Wrap(JsonNode node)
            {
                return node == null ? null : new JsonValueObject(node);
            }

            public bool IsArray { get { return node is JsonArray; } }

            public JsonType Type
            {
                get
                {
                    switch (node.GetValueKind())
                    {
                        case JsonValueKind.Object: return JsonType.Object;
                        case JsonValueKind.Array: return JsonType.Array;
                        case JsonValueKind.String: return JsonType.String;
                        case JsonValueKind.Number: return JsonType.Number;
                        case JsonValueKind.True:
                        case JsonValueKind.False: return JsonType.Boolean;
                        default: return JsonType.Null;
                    }
                }
            }

            public bool PropertyExist(string name)
            {
                return node is JsonObject obj && obj.ContainsKey(name);
            }

            public IJsonObject this[string name]
            {
                get { return Wrap(node[name]); }
            }

            public IEnumerator<IJsonObject> GetEnumerator()
            {
                return node.AsArray().Select(Wrap).GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }

            /// <summary>
            /// A string gives its text; anything else its JSON.
            /// </summary>
            public override string ToString()
            {
                return Type == JsonType.String ? node.GetValue<string>() : node.ToJsonString();
            }
        }
    }
}
