using System.Text.Json.Serialization;

namespace NorraTia.Application.DTOs.Print;

/// <summary>
/// Layout used when printing the inventory list.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum InventoryListLayout
{
    /// <summary>
    /// Serialized by name because of JsonStringEnumConverter; renaming a member breaks existing
    /// JSON.
    /// </summary>
    Condensed,
    Standard,
    Gallery
}

/// <summary>
/// Sort direction for printed inventory lists.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SortDirection
{
    /// <summary>
    /// Serialized as strings, so clients send "Ascending" or "Descending", not numbers.
    /// </summary>
    Ascending,
    Descending
}
