/*
 * Immutable records for yard switching work: one car move with its place in the sequence, its
 * source and destination tracks and its move type, and a switchlist with its assigned crew and its
 * total and completed move counts.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces;

/// Single move in the optimized order.
public record YardSwitchMove
{
    public int Sequence { get; init; }
    public string CarReportingMark { get; init; } = string.Empty;
    public string FromTrack { get; init; } = string.Empty;
    public string ToTrack { get; init; } = string.Empty;
    public string? Instruction { get; init; }
    public SwitchMoveType MoveType { get; init; }
}

public record ActiveSwitchlist
{
    public string SwitchlistId { get; init; } = string.Empty;
    public string AssignedCrewId { get; init; } = string.Empty;
    public SwitchlistType Type { get; init; }
    /// <summary>
    /// Compare CompletedMoves against this total to show progress; nothing here keeps
    /// CompletedMoves at or below it.
    /// </summary>
    public int TotalMoves { get; init; }
    public int CompletedMoves { get; init; }
    public DateTime StartedAt { get; init; }
}
