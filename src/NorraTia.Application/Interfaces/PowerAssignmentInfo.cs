/*
 * Power needs of one train, with an optional scheduled departure; the unit count defaults to one.
 */
namespace NorraTia.Application.Interfaces;

public record PowerAssignmentInfo
{
    public string TrainSymbol { get; init; } = string.Empty;
    public int UnitsRequired { get; init; } = 1;
    public int HorsepowerRequired { get; init; }
    public DateTime? ScheduledDeparture { get; init; }
}
