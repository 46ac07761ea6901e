using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Features.RailCommand.Switches.Queries.GetSwitchList;

/// <summary>
/// A switchlist of a train as read back.
/// </summary>
public record SwitchListDto
{
    public Guid Id { get; init; }
    public string TrainSymbol { get; init; } = string.Empty;
    public string TrainName { get; init; } = string.Empty;
    public SwitchListStatus Status { get; init; }
    public int TotalCars { get; init; }
}
