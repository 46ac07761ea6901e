namespace NorraTia.Application.Services.RailCommand.Manufacturing;

/// <summary>Outcome of one manufacturing cycle.</summary>
public sealed record ManufacturingCycleResult(long CycleOrdinal, int ChainsProcessed, int EventsEmitted);
