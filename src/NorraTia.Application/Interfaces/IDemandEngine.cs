/*
 * Contract for advancing simulated demand by one day for a given era code.
 */
namespace NorraTia.Application.Interfaces;

public interface IDemandEngine
{
    Task<DemandEngineDayResult> AdvanceDayAsync(DateTime simDate, string eraCode, CancellationToken ct = default);
}
