/*
 * Turns one sidecar event into an Ue5StateMapResult. Events with no kind, an unknown kind, a
 * layout other than the expected one, or missing or malformed fields come back as Ignored. Block
 * occupancy deltas become a RawOccupancyReport, and signal aspect and turnout position deltas
 * become an ExternalStateDelta. Map checks the shared fields first, then each per-kind mapper
 * checks its own.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Services.RailCommand;

public static class Ue5EventStateMapper
{
    public const string BlockOccupancyDeltaKind = "block_occupancy_delta";

    public const string SignalAspectDeltaKind = "signal_aspect_delta";

    public const string TurnoutPositionDeltaKind = "turnout_position_delta";

    public static Ue5StateMapResult Map(SidecarEvent evt, Guid expectedLayoutId)
    {
        if (evt is null || string.IsNullOrEmpty(evt.Kind))
            return Ue5StateMapResult.Ignored;

        // An empty expected layout ignores every event, even one whose LayoutId is also empty.
        if (expectedLayoutId == Guid.Empty || evt.LayoutId is not { } eventLayout || eventLayout == Guid.Empty ||
            eventLayout != expectedLayoutId)
            return Ue5StateMapResult.Ignored;

        return evt.Kind switch
        {
            BlockOccupancyDeltaKind => MapOccupancy(evt, eventLayout),
            SignalAspectDeltaKind => MapSignal(evt, eventLayout),
            TurnoutPositionDeltaKind => MapTurnout(evt, eventLayout),
            _ => Ue5StateMapResult.Ignored,
        };
    }

    private static Ue5StateMapResult MapOccupancy(SidecarEvent evt, Guid layoutId)
    {
        // IsOccupied must be present; a null value is ignored rather than read as false.
        if (evt.BlockId is not { } blockId || blockId == Guid.Empty || evt.IsOccupied is not { } occupied)
            return Ue5StateMapResult.Ignored;

        return Ue5StateMapResult.ForOccupancy(new RawOccupancyReport(
            LayoutId: layoutId,
            BlockId: blockId.ToString(),
            IsOccupied: occupied,
            DetectionAddress: evt.DetectionAddress,
            DetectionSystem: evt.DetectionSystem));
    }

    private static Ue5StateMapResult MapSignal(SidecarEvent evt, Guid layoutId)
    {
        if (evt.NodeId is not { } nodeId || nodeId == Guid.Empty)
            return Ue5StateMapResult.Ignored;

        if (!TryParseEnumName<SignalAspect>(evt.Aspect, out var aspect))
            return Ue5StateMapResult.Ignored;

        return Ue5StateMapResult.ForDelta(ExternalStateDelta.Signal(layoutId, nodeId, aspect));
    }

    private static Ue5StateMapResult MapTurnout(SidecarEvent evt, Guid layoutId)
    {
        if (evt.NodeId is not { } nodeId || nodeId == Guid.Empty)
            return Ue5StateMapResult.Ignored;

        if (!TryParseEnumName<TurnoutPosition>(evt.Position, out var position))
            return Ue5StateMapResult.Ignored;

        // A name that parses to any position other than Normal or Reverse is ignored, matching the
        // only two states TurnoutPositionVocabulary can translate.
        if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
            return Ue5StateMapResult.Ignored;

        return Ue5StateMapResult.ForDelta(ExternalStateDelta.Turnout(layoutId, nodeId, position));
    }

    /// <summary>
    /// Accepts only an exact, case-sensitive member name. Enum.TryParse alone also accepts numeric
    /// text. "99" parses but fails IsDefined. A defined value written as a number parses to a
    /// member whose ToString differs from the input, so the ordinal comparison rejects it.
    /// </summary>
    private static bool TryParseEnumName<T>(string? value, out T result) where T : struct, Enum
    {
        result = default;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        if (!Enum.TryParse<T>(value, ignoreCase: false, out var parsed) || !Enum.IsDefined(parsed))
            return false;

        if (!string.Equals(parsed.ToString(), value, StringComparison.Ordinal))
            return false;

        result = parsed;
        return true;
    }
}
