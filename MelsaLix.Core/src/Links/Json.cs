using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelsaLix.Core.Links;

/// <summary>
/// Reading and building the JSON of outbounds without null checks at every step.
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>A string as it is, a number or boolean as its JSON text; anything else is "".</summary>
    public static string Text(this JsonNode? node)
    {
        if (node is not JsonValue value) return "";
        return value.TryGetValue<string>(out var text) ? text : value.ToJsonString();
    }

    /// <summary>A whole number, or a string holding one; anything else is 0.</summary>
    public static int Int(this JsonNode? node)
    {
        if (node is not JsonValue value) return 0;
        if (value.TryGetValue<int>(out var number)) return number;
        return int.TryParse(Text(node), out number) ? number : 0;
    }

    public static JsonArray Array(IEnumerable<string> items)
    {
        var array = new JsonArray();
        foreach (var item in items)
            array.Add(item);
        return array;
    }

    /// <summary>An object of the given fields; empty values are left out, so the core keeps its defaults.</summary>
    public static JsonObject Object(params (string Key, string Value)[] fields)
    {
        var result = new JsonObject();
        foreach (var (key, value) in fields)
        {
            if (!string.IsNullOrEmpty(value))
                result[key] = value;
        }
        return result;
    }
}
