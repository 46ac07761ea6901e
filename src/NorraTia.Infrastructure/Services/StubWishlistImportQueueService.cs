/*
 * Accepts a CSV wishlist import, logs a warning that it will not be processed, and hands back a
 * freshly generated job id that no stored job backs.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Stub implementation of IWishlistImportQueueService for development.
/// Logs queue operations without actually queuing to Service Bus.
/// </summary>
public class StubWishlistImportQueueService : IWishlistImportQueueService
{
    private readonly ILogger<StubWishlistImportQueueService> _logger;

    public StubWishlistImportQueueService(ILogger<StubWishlistImportQueueService> logger)
    {
        _logger = logger;
    }

    public Task<Guid> QueueCsvImportAsync(
        Guid organizationId,
        Guid userId,
        string csvContent,
        CancellationToken cancellationToken = default)
    {
        var stubJobId = Guid.NewGuid();
        // Splitting on '\n' yields one more piece than there are newlines, so this counts newline
        // characters: "h\nr1\n" gives 3 pieces and so 2, empty text gives 0, and a last line
        // without a trailing newline is not counted.
        var lineCount = csvContent.Split('\n').Length - 1;

        _logger.LogWarning(
            "[Stub] Wishlist CSV import queued (NOT processed - Service Bus not configured). " +
            "JobId: {JobId}, OrgId: {OrganizationId}, UserId: {UserId}, Lines: {LineCount}",
            stubJobId, organizationId, userId, lineCount);

        _logger.LogInformation(
            "To process this import in Development, configure Azure:ServiceBus:ConnectionString " +
            "or run the import synchronously.");

        return Task.FromResult(stubJobId);
    }
}
