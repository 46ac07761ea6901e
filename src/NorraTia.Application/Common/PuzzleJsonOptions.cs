using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Application.Common;

/// <summary>
/// Shared JSON serializer options for puzzle assembly.
/// Uses camelCase naming and string-based enum serialization
/// to match the TypeScript frontend expectations.
/// </summary>
public static class PuzzleJsonOptions
{
    /// <summary>
    /// A single shared instance; it is read-only once first used for serialization, so it must not
    /// be changed afterwards.
    /// </summary>
    public static readonly JsonSerializerOptions Default = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() }
    };
}
