using System.Text.Json;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace NorraTia.Infrastructure.Json;

/// <summary>
/// Serializer options for the free-form CustomFields dictionaries stored as JSON text. Read-back
/// values come as JsonElement; callers read them through ToString.
/// </summary>
public static class CustomFieldsJson
{
    public static readonly JsonSerializerOptions Options = new();

    /// <summary>
    /// Stores a free-form dictionary (or another plain value such as PhotoMetadata) as JSON text;
    /// empty text reads back as an empty value.
    /// </summary>
    public sealed class JsonTextConverter<TValue>() : ValueConverter<TValue, string>(
        v => JsonSerializer.Serialize(v, Options),
        v => string.IsNullOrWhiteSpace(v) ? new TValue() : JsonSerializer.Deserialize<TValue>(v, Options)!)
        where TValue : class, new();

    /// <summary>
    /// Compares such values by their JSON text, so edits made in place are saved.
    /// </summary>
    public sealed class JsonTextComparer<TValue>() : ValueComparer<TValue>(
        (d1, d2) => JsonSerializer.Serialize(d1, Options) == JsonSerializer.Serialize(d2, Options),
        d => JsonSerializer.Serialize(d, Options).GetHashCode(),
        d => JsonSerializer.Deserialize<TValue>(JsonSerializer.Serialize(d, Options), Options)!)
        where TValue : class, new();
}
