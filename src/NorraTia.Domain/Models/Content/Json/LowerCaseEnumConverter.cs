using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.Json;

/// <summary>
/// Enum converter that round-trips PascalCase C# enum members to camelCase JSON strings
/// (e.g. "LocationLesson" → "locationLesson"). Integer values are not accepted.
/// </summary>
public sealed class LowerCaseEnumConverter<TEnum> : JsonStringEnumConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// CamelCase naming maps "LocationLesson" to "locationLesson"; with allowIntegerValues false,
    /// numeric JSON such as 3 is rejected.
    /// </summary>
    public LowerCaseEnumConverter()
        : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false)
    {
    }
}
