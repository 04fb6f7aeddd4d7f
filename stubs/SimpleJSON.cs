// Stand-in for the SimpleJSON library, which no registry serves: only the members ModLoader calls, the parsing handed on to System.Text.Json.
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SimpleJSON
{
    public class JSONNode
    {
        readonly JsonElement element;

        JSONNode(JsonElement element)
        {
            this.element = element;
        }

        public static JSONNode Parse(string json) => new JSONNode(JsonSerializer.Deserialize<JsonElement>(json));

        /// <summary>The member named key, or a node with no value.</summary>
        public JSONNode this[string key] => new JSONNode(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(key, out var value) ? value : default);

        /// <summary>The value as text, or null when there is none.</summary>
        public string Value => element.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : element.ToString();

        /// <summary>The items of an array, or none.</summary>
        public IEnumerable<JSONNode> Children => element.ValueKind == JsonValueKind.Array ? element.EnumerateArray().Select(item => new JSONNode(item)) : Enumerable.Empty<JSONNode>();
    }
}
