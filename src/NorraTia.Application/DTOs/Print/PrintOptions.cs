using System.Text.Json.Serialization;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs.Print;

/// <summary>
/// Page orientation for printed output.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrintPageOrientation
{
    /// <summary>
    /// Serialized by name; reordering is safe for JSON, renaming is not.
    /// </summary>
    Portrait,
    Landscape
}

/// <summary>
/// Page size for printed output.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrintPageSize
{
    /// <summary>
    /// Serialized by name; Letter is first and so is the default.
    /// </summary>
    Letter,
    A4,
    Legal
}
