namespace NorraTia.Application.DTOs.Simulation;

/// <summary>
/// The state of an era's game session: its game time, today's episode and the clock.
/// </summary>
public sealed record GameSessionState
{
    public string EraCode { get; init; } = string.Empty;
    public DateTime GameTime { get; init; }
    public EpisodeDetail? Episode { get; init; }
    public OperationsClockState? ClockState { get; init; }
    public bool IsSimulationActive { get; init; }
    public int ActivePlayerCount { get; init; }
    public int ActiveNpcCount { get; init; }
    public int ActiveTrainCount { get; init; }
    public decimal EconomicHealthIndex { get; init; }
    public decimal TrafficMultiplier { get; init; }
}
