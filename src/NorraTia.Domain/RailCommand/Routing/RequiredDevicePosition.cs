namespace NorraTia.Domain.RailCommand.Routing;

/// <summary>Erforderlicher Zustand einer Weiche/Kreuzung fuer eine Fahrstrasse.</summary>
public sealed record RequiredDevicePosition(
    Guid CellId,
    RequiredDeviceKind Kind,
    string RequiredState,
    string? InternalRoute = null);
