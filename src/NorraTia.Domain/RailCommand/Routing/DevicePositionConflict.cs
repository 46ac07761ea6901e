namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>Widerspruechliche Soll-Zustaende eines Geraets fuer eine Fahrstrasse.</summary>
public sealed record DevicePositionConflict(Guid CellId, IReadOnlyList<string> RequiredStates, string Reason);
