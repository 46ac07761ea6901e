/*
 * Plain data holders for a session's computed signal picture: the session, its layout, the
 * signalling system's code and name, and one aspect update per signal, stamped with a UTC
 * calculation time.
 */
using NorraTia.Application.Common;

namespace NorraTia.Application.Services.Signaling;

public class SignalingSessionState
{
    public Guid SessionId { get; set; }
    public Guid LayoutId { get; set; }
    public string SignalingSystemCode { get; set; } = string.Empty;
    public string SignalingSystemName { get; set; } = string.Empty;
    public List<SignalAspectUpdate> SignalStates { get; set; } = [];
    public DateTime CalculatedAtUtc { get; set; } = DateTime.UtcNow;
}

public class SignalAspectUpdate
{
    public Guid SignalId { get; set; }
    /// <summary>
    /// A new update starts as aspect code R named Stop until a caller sets another aspect.
    /// </summary>
    public string AspectCode { get; set; } = "R";
    public string AspectName { get; set; } = "Stop";
    public int? MaxSpeedMph { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? RuleReference { get; set; }
    public bool IsHeld { get; set; }
    public bool IsSafetyOverride { get; set; }
}
