using System;
using System.Collections.Generic;
using System.Text.Json;

namespace EvviRio {
    /// <summary>
    /// Loose JSON for the agent's, the pages' and the control API's messages: objects as
    /// dictionaries, arrays as lists, numbers as long when integral and double otherwise, and
    /// readers that fall back instead of throwing on a missing key or a value of another kind.
    /// </summary>
    public static class Json {
        /// <summary>The object in the text; an empty dictionary for null, blank, invalid or non-object text.</summary>
        public static Dictionary<string, object?> ParseObject(string? text) {
            if (string.IsNullOrWhiteSpace(text)) return new();
            try {
                using var doc = JsonDocument.Parse(text!);
                return ToClr(doc.RootElement) as Dictionary<string, object?> ?? new();
            }
            catch (JsonException) { return new(); }
        }

        public static object? ToClr(JsonElement e) {
            switch (e.ValueKind) {
                case JsonValueKind.Object:
                    var o = new Dictionary<string, object?>();
                    foreach (var p in e.EnumerateObject()) o[p.Name] = ToClr(p.Value);
                    return o;
                case JsonValueKind.Array:
                    var a = new List<object?>();
                    foreach (var item in e.EnumerateArray()) a.Add(ToClr(item));
                    return a;
                case JsonValueKind.String: return e.GetString();
                case JsonValueKind.Number: return e.TryGetInt64(out var l) ? (object)l : e.GetDouble();
                case JsonValueKind.True: return true;
                case JsonValueKind.False: return false;
                default: return null;
            }
        }

        public static string Serialize(object? value) => JsonSerializer.Serialize(value);

        public static string? Str(Dictionary<string, object?>? d, string key) =>
            d != null && d.TryGetValue(key, out var v) ? v as string : null;

        public static int Int(Dictionary<string, object?>? d, string key, int fallback = 0) =>
            d != null && d.TryGetValue(key, out var v) && v is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : fallback;

        public static bool Bool(Dictionary<string, object?>? d, string key, bool fallback = false) =>
            d != null && d.TryGetValue(key, out var v) && v is bool b ? b : fallback;

        public static double? Num(Dictionary<string, object?>? d, string key) =>
            d != null && d.TryGetValue(key, out var v) ? v switch { long l => l, double x => x, _ => null } : null;
    }
}
