using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.Domain.Models.Content.Json;

/// <summary>
/// Enum converter that serializes PascalCase C# enum members to lower kebab-case JSON strings
/// (e.g. `CheckMyWork` → `"check-my-work"`). Integer values are not accepted.
/// </summary>
public sealed class KebabCaseEnumConverter<TEnum> : JsonStringEnumConverter<TEnum>
    where TEnum : struct, Enum
{
    /// <summary>
    /// KebabCaseLower maps "CheckMyWork" to "check-my-work"; numeric JSON values are rejected.
    /// </summary>
    public KebabCaseEnumConverter()
        : base(JsonNamingPolicy.KebabCaseLower, allowIntegerValues: false)
    {
    }
}
