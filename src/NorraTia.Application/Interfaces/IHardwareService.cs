using System.Text.Json;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The application-level view of a raw, vendor-agnostic hardware event.
/// </summary>
/// <remarks>
/// <see cref="NodeId"/> identifies the emitting node (null for an event that
/// is not scoped to a single node), and <see cref="DataJson"/> is the event's
/// payload serialized into a single JSON string, so this type has no
/// dependency on a concrete payload type.
/// </remarks>
public sealed class HardwareEventArgs : EventArgs
{
    /// <summary>The kind of event that occurred.</summary>
    public OperationsEventType EventType { get; }

    /// <summary>
    /// The emitting hardware node's identifier, or null for an event that is
    /// not scoped to a single node.
    /// </summary>
    public Guid? NodeId { get; }

    /// <summary>
    /// The event's payload serialized to a JSON string. Kept as a plain
    /// string so Application stays decoupled from the concrete payload types.
    /// </summary>
    public string DataJson { get; }

    /// <summary>Initializes a new <see cref="HardwareEventArgs"/> instance.</summary>
    public HardwareEventArgs(OperationsEventType eventType, Guid? nodeId, string dataJson)
    {
        // The values are stored as given, with no checks. A null dataJson passes through, and
        // HardwareAlarm.TryFromDataJson treats it as no alarm.
        EventType = eventType;
        NodeId = nodeId;
        DataJson = dataJson;
    }
}

/// <summary>
/// A structured, operator-facing hardware alarm, serialized into a
/// <see cref="HardwareEventArgs.DataJson"/> payload.
/// </summary>
/// <remarks>
/// The payload is just <c>{ Severity, Code, Message }</c> — the emitting node's
/// identifier, if any, rides on the outer <see cref="HardwareEventArgs.NodeId"/>
/// property.
/// </remarks>
/// <param name="Severity">Operator-facing severity, e.g.
/// <see cref="Critical"/>.</param>
/// <param name="Code">Stable machine code for the alarm — clients match on
/// this rather than parsing <paramref name="Message"/>.
/// <see cref="EstopNotConfirmedCode"/> for the e-stop safety alarm.</param>
/// <param name="Message">Human-readable text, already operator-friendly (e.g.
/// <see cref="EstopNotConfirmedMessage"/> followed by a reason via
/// <see cref="EstopNotConfirmed"/>).</param>
public sealed record HardwareAlarm(string Severity, string Code, string Message)
{
    /// <summary>
    /// "Critical" — requires immediate operator attention.
    /// </summary>
    public const string Critical = "Critical";

    /// <summary>
    /// The <see cref="Code"/> for the e-stop safety alarm.
    /// </summary>
    public const string EstopNotConfirmedCode = "estop_not_confirmed";

    /// <summary>
    /// The <see cref="Message"/> base for the e-stop safety alarm —
    /// <see cref="EstopNotConfirmed"/> appends a reason after it.
    /// </summary>
    public const string EstopNotConfirmedMessage =
        "E-STOP NOT CONFIRMED AT HARDWARE — verify the layout stopped; cut track power manually if unsure.";

    /// <summary>
    /// Serializes this alarm to the JSON-text payload carried on a
    /// <see cref="HardwareEventArgs"/> — symmetric with
    /// <see cref="TryFromDataJson"/> below.
    /// </summary>
    public string ToDataJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Builds the <see cref="HardwareEventArgs"/> carrying this alarm, with a
    /// null node id (the alarm isn't scoped to one specific node).
    /// </summary>
    public HardwareEventArgs ToEventArgs()
        => new(OperationsEventType.CriticalError, nodeId: null, dataJson: ToDataJson());

    /// <summary>
    /// Best-effort inverse of <see cref="ToDataJson"/>: the parsed
    /// <see cref="HardwareAlarm"/> carried on <paramref name="dataJson"/>, or
    /// <c>null</c> when the string is empty or isn't well-formed JSON —
    /// callers test for null rather than catching.
    /// </summary>
    public static HardwareAlarm? TryFromDataJson(string? dataJson)
    {
        // Empty or whitespace-only text is rejected before the parse, which would otherwise throw
        // on it.
        if (string.IsNullOrWhiteSpace(dataJson))
            return null;

        // Only JsonException is caught. Text that parses but carries a different shape still
        // yields an alarm, with any unmatched properties left at their defaults.
        try
        {
            // A payload holding the JSON literal null also comes back as null, so callers get one
            // null check for every unusable input.
            return JsonSerializer.Deserialize<HardwareAlarm>(dataJson, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the e-stop safety alarm: <see cref="Critical"/> severity,
    /// <see cref="EstopNotConfirmedCode"/> code, and
    /// <see cref="EstopNotConfirmedMessage"/> plus the given reason (or
    /// "no acknowledgement" when none is given) as the message.
    /// </summary>
    public static HardwareAlarm EstopNotConfirmed(string reason)
    {
        // A blank reason would leave an empty "(reason: )" tail, so a fixed fallback keeps the
        // message readable. For example, a reason of "timeout" gives the base message followed by
        // " (reason: timeout)".
        var suffix = string.IsNullOrWhiteSpace(reason) ? "no acknowledgement" : reason;
        return new HardwareAlarm(Critical, EstopNotConfirmedCode, $"{EstopNotConfirmedMessage} (reason: {suffix})");
    }

    /// <summary>
    /// Compact output keeps the payload a single line of JSON. The same options are used both ways,
    /// so property names match on read and write.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = false };
}
