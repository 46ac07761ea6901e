/*
 * Replaces live progress pushes with log lines: each publish method writes the notification's key
 * fields at Information level and returns a completed task. Photo, batch and job notifications
 * each have their own method, while PublishAsync takes the general message type. No state beyond
 * the logger is kept, and the cancellation tokens are never observed.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Development stub implementation of IProgressNotificationService.
/// Logs notifications but does not send actual SignalR messages.
/// Useful for testing without SignalR infrastructure.
/// </summary>
public class StubProgressNotificationService : IProgressNotificationService
{
    private readonly ILogger<StubProgressNotificationService> _logger;

    public StubProgressNotificationService(ILogger<StubProgressNotificationService> logger)
    {
        _logger = logger;
    }

    public Task PublishPhotoProgressAsync(PhotoProgressNotification notification, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Stub] Photo progress: {PhotoId} - {Status}",
            notification.PhotoId, notification.Status);
        return Task.CompletedTask;
    }

    public Task PublishBatchProgressAsync(BatchProgressNotification notification, CancellationToken cancellationToken = default)
    {
        // Succeeded, Total and PercentComplete are logged as the notification supplies them; no
        // percentage is computed here.
        _logger.LogInformation("[Stub] Batch progress: {BatchId} - {Succeeded}/{Total} ({Percent}%)",
            notification.BatchId, notification.Succeeded, notification.Total, notification.PercentComplete);
        return Task.CompletedTask;
    }

    public Task PublishJobProgressAsync(JobProgressNotification notification, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("[Stub] Job progress: {JobId} - {JobType} ({Progress}%)",
            notification.JobId, notification.JobType, notification.PercentComplete);
        return Task.CompletedTask;
    }

    public Task PublishAsync(ProgressNotificationMessage notification, CancellationToken cancellationToken = default)
    {
        // The runtime type name is logged, so a derived message shows under its own class name
        // rather than the declared parameter type.
        _logger.LogInformation("[Stub] Progress notification: {Type} for user {UserId}",
            notification.GetType().Name, notification.UserId);
        return Task.CompletedTask;
    }
}
