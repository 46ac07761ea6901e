using System.Text.Json;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Domain.RailCommand.ConfigJson;

/// <summary>
/// The persisted operational-halt flag for a track element — the operator's
/// "remove the element from traffic" control, stored in config_json.
/// </summary>
public static class OperationalStatusConfig
{
    /// <summary>The config_json key holding the flag.</summary>
    public const string ConfigKey = "operationalStatus";

    /// <summary>
    /// Reads the flag from a track element's config_json. Null for null/absent json,
    /// a non-object root, a missing key, a non-string value, or a string the enum does
    /// not carry. Never throws on any of those — a column corruption must not fail the
    /// layout load.
    /// </summary>
    public static OperationalStatus? Read(string? configJson)
    {
        // Null means no halt was recorded, which is distinct from an explicit status value.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(configJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(ConfigKey, out var element)
                || element.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Case-insensitive parse: an unknown value reads as unset rather than guessing a status.
            return System.Enum.TryParse<OperationalStatus>(element.GetString(), ignoreCase: true, out var status)
                ? status
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
