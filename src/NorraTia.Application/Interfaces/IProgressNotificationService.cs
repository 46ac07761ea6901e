using NorraTia.Application.Notifications;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Service for publishing progress notifications for background operations
    /// </summary>
    public interface IProgressNotificationService
    {
        /// <summary>
        /// Publishes a photo processing progress notification
        /// </summary>
        Task PublishPhotoProgressAsync(PhotoProgressNotification notification, CancellationToken cancellationToken = default);

        /// <summary>
        /// Publishes a batch processing progress notification
        /// </summary>
        Task PublishBatchProgressAsync(BatchProgressNotification notification, CancellationToken cancellationToken = default);

        /// <summary>
        /// Publishes a generic job progress notification
        /// </summary>
        Task PublishJobProgressAsync(JobProgressNotification notification, CancellationToken cancellationToken = default);

        /// <summary>
        /// Publishes a progress notification message
        /// </summary>
        Task PublishAsync(ProgressNotificationMessage notification, CancellationToken cancellationToken = default);
    }
}
