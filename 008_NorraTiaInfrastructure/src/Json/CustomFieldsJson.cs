using System.Text.Json;

namespace NorraTia.Infrastructure.Json;

/// <summary>
/// Serializer options for the free-form CustomFields dictionaries stored as JSON text. Read-back
/// values come as JsonElement; callers read them through ToString.
/// </summary>
public static class CustomFieldsJson
{
    public static readonly JsonSerializerOptions Options = new();
}
