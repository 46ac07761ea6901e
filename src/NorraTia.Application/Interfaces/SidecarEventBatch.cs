namespace NorraTia.Application.Interfaces;

/// <summary>
/// One long-poll answer of the sidecar's events endpoint. <see cref="NextSince"/> is the cursor for the
/// next poll; <see cref="Gap"/> says events between the cursor and this batch were lost.
/// </summary>
public sealed record SidecarEventBatch(IReadOnlyList<SidecarEvent> Events, bool Gap, long NextSince);
