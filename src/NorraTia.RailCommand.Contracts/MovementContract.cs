using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// JSON envelope versioning for <c>engine.autotrain.command_estop</c>
/// and future <c>engine.autotrain.movement</c> follow-ups.
/// </summary>
public static class MovementContract
{
    /// <summary>Sidecar schema version for AutoTrainMovement envelopes.</summary>
    public const int SchemaVersion = 1;

    /// <summary>Contract name surfaced in sidecar envelopes / receipts.</summary>
    public const string ContractName = "railcommand.autotrain.movement";

    /// <summary>
    /// Unlike the pairing and estop options, there is no naming policy and no null skipping.
    /// Properties keep their declared names unless attributed, and nulls are written.
    /// </summary>
    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            Converters =
            {
                new JsonStringEnumConverter(),
            },
        };
        // Frozen because this one instance is shared process-wide through the static field.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>Process-wide immutable JSON options.</summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = BuildJsonSerializerOptions();
}
