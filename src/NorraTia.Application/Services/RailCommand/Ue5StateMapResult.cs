/*
 * Holds the outcome of mapping one sidecar event: Ignore with no payload, Occupancy with a report,
 * or ExternalDelta with a delta. The private constructor lets only Ignored, ForOccupancy and
 * ForDelta create instances, so each Kind is paired only with its own payload field.
 */
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

public sealed record Ue5StateMapResult
{
    public static readonly Ue5StateMapResult Ignored =
        new(Ue5StateMapKind.Ignore, null, null);

    private Ue5StateMapResult(
        Ue5StateMapKind kind,
        RawOccupancyReport? occupancy,
        ExternalStateDelta? delta)
    {
        Kind = kind;
        Occupancy = occupancy;
        Delta = delta;
    }

    public Ue5StateMapKind Kind { get; }

    public RawOccupancyReport? Occupancy { get; }

    public ExternalStateDelta? Delta { get; }

    public static Ue5StateMapResult ForOccupancy(RawOccupancyReport report) =>
        new(Ue5StateMapKind.Occupancy, report, null);

    public static Ue5StateMapResult ForDelta(ExternalStateDelta delta) =>
        new(Ue5StateMapKind.ExternalDelta, null, delta);
}
