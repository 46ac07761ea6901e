namespace NorraTia.Application.Interfaces;

/// <summary>
/// Returns the id of the queued import; the CSV is processed later in the background, not during
/// this call.
/// </summary>
public interface IWishlistImportQueueService
{
    /// <summary>
    /// Queue a CSV import to be processed asynchronously in the background.
    /// </summary>
    Task<Guid> QueueCsvImportAsync(Guid organizationId, Guid userId, string csvContent, CancellationToken cancellationToken = default);
}
