/*
 * Keeps the app's shared System.Text.Json options and two extension helpers: ToJson writes an
 * object with the given or default options, and ToObject reads text back with the defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Utility.Json;

public static class Serializer
{
    public static readonly JsonSerializerOptions DefaultJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Copies every default setting and only adds indentation.
    /// </summary>
    public static readonly JsonSerializerOptions IndentedJson = new(DefaultJson) { WriteIndented = true };

    public static string ToJson(this object? value, JsonSerializerOptions? options = null)
    {
        // Serializes by runtime type, so a derived object's own members are written; a null value
        // is written with typeof(object).
        return JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? DefaultJson);
    }

    /// Throws FormatException when the text is not valid JSON for the type.
    public static T? ToObject<T>(this string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json, DefaultJson);
        }
        catch (Exception e) when (e is JsonException or NotSupportedException or ArgumentNullException)
        {
            // The cause stays inner, so callers need to catch only FormatException.
            throw new FormatException($"JSON parsing error: {e.Message}", e);
        }
    }
}
