namespace NorraTia.Application.Interfaces;

/// <summary>
/// A photo queued for upload after scanning.
/// </summary>
public record PhotoQueueItem(Guid PhotoId, Guid OrganizationId, int Priority = 5);
