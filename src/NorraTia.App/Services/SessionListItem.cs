namespace NorraTia.App.Services;

/// <summary>Row model for the session list and detail panel.</summary>
public sealed record SessionListItem(
    System.Guid Id,
    System.Guid LayoutId,
    string Name,
    string StatusLabel,
    int ParticipantCount,
    int MaxParticipants,
    int Shift,
    SessionStartOptions? Options = null);
