/*
 * Replacement for Halak's JValue: a read-only JSON node over System.Text.Json. A missing node, a
 * JSON null and the result of indexing a non-object are all JValue.Null; the To* readers answer
 * their default for a node of another kind.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Halak
{
    public readonly struct JValue
    {
        public static readonly JValue Null = default;

        private readonly JsonElement _element;

        private JValue(JsonElement element) => _element = element;

        private JsonValueKind kind => _element.ValueKind;

        public static JValue Parse(string text) => text == null ? Null : new JValue(JsonElement.Parse(text));

        public JValue this[string key] =>
            kind == JsonValueKind.Object && _element.TryGetProperty(key, out var value) && value.ValueKind != JsonValueKind.Null
                ? new JValue(value)
                : Null;

        public string ToUnescapedString(string defaultValue) => kind == JsonValueKind.String ? _element.GetString() : defaultValue;
        public float ToSingle(float defaultValue) => kind == JsonValueKind.Number ? _element.GetSingle() : defaultValue;
        public int ToInt32(int defaultValue) => kind == JsonValueKind.Number && _element.TryGetInt32(out var value) ? value : defaultValue;

        public IEnumerable<JValue> Array() =>
            kind == JsonValueKind.Array ? _element.EnumerateArray().Select(x => new JValue(x)) : Enumerable.Empty<JValue>();

        public string Serialize(int indent) =>
            kind == JsonValueKind.Undefined ? "null" : JsonSerializer.Serialize(_element, new JsonSerializerOptions { WriteIndented = true, IndentSize = indent });

        public static bool operator ==(JValue a, JValue b) =>
            a.kind == JsonValueKind.Undefined || b.kind == JsonValueKind.Undefined ? a.kind == b.kind : JsonElement.DeepEquals(a._element, b._element);

        public static bool operator !=(JValue a, JValue b) => !(a == b);
        public override bool Equals(object obj) => obj is JValue other && this == other;
        public override int GetHashCode() => kind.GetHashCode();
    }
}
