namespace NorraTia.App.Services;

/// <summary>One joinable multiplayer operations session.</summary>
public sealed record OpsSessionSummary(Guid SessionId, string Name, string Status, Guid LayoutId, int ParticipantCount);
