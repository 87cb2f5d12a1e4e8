/*
 * Serializes and parses JSON with shared camel-case settings: writing uses camel-case names, with
 * an optional indented form, while reading also matches property names regardless of case.
 */
using System.Text.Json;

namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

public static class JsonUtil
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerOptions.Default)
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };

    private static readonly JsonSerializerOptions FormattedOptions = new JsonSerializerOptions(Options)
    {
        WriteIndented = true
    };

    private static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions(Options)
    {
        PropertyNameCaseInsensitive = true
    };

    public static string ToJson<T>(T obj)
    {
        return JsonSerializer.Serialize(obj, Options);
    }

    public static string ToFormattedJson<T>(T obj)
    {
        return JsonSerializer.Serialize(obj, FormattedOptions);
    }

    public static T Parse<T>(string json) where T : new()
    {
        // Null, empty or whitespace input yields a fresh T instead of a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return new T();
        }

        // A literal "null" document deserializes to null, which is also replaced by new T();
        // malformed JSON still throws.
        return JsonSerializer.Deserialize<T>(json, ReadOptions) ?? new T();
    }
}
