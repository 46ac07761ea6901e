using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorraTia.RailCommand.Contracts;

/// <summary>
/// RailSync contract for Rail DCC estop-all.
/// Phone WS/HTTP sends an estop-all request, tablet receives and execute,
/// tablet daemon replies estop-all Ack.
/// </summary>
/// <remarks>
/// <para>Narrowest dependency only: System / System.Text.Json.</para>
/// </remarks>
public static class EmergencyStopAllContract
{
    /// <summary>Method for Phone/Tablet -> estop-all request.</summary>
    public const string Method = "POST";

    /// <summary>Path for Phone/Tablet -> estop-all request.</summary>
    public const string Path = "/api/v1/throttle/estop-all";

    /// <summary>Closed empty JSON body (also accepted by estop-all request).</summary>
    public const string RequestBodyJson = "{}";

    /// <summary>RailSync ContractVersion (this surface = 1).</summary>
    public const int ContractVersion = 1;

    /// <summary>
    /// Built once for the static field below. Explicit JsonPropertyName attributes, as on
    /// EmergencyStopAllAck, take precedence over the snake-case policy.
    /// </summary>
    private static JsonSerializerOptions BuildJsonSerializerOptions()
    {
        // A null Reason in the ack is left out of the written JSON rather than sent as
        // "reason":null.
        var options = new JsonSerializerOptions
        {
            WriteIndented = false,
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters =
            {
                new JsonStringEnumConverter(),
            },
        };
        // Freezes the shared instance, so any later attempt to change a setting throws
        // InvalidOperationException instead of altering serialization for every caller.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>Process-wide immutable JSON options.</summary>
    public static readonly JsonSerializerOptions JsonSerializerOptions = BuildJsonSerializerOptions();
}

/// <summary>
/// Body of the estop-all response (tablet reply).
/// </summary>
public sealed record EmergencyStopAllAck(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("reason")]   string? Reason = null);
