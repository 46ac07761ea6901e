using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Documents;

/// <summary>
/// Command to soft-delete a document.
/// </summary>
public record DeleteDocumentCommand : ICommand<bool>
{
    /// <summary>
    /// Document ID to delete
    /// </summary>
    public Guid Id { get; init; }
}

/// <summary>
/// Handler for DeleteDocumentCommand.
/// Uses soft delete pattern - sets DeletedAt instead of removing record.
/// </summary>
public class DeleteDocumentCommandHandler : ICommandHandler<DeleteDocumentCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<DeleteDocumentCommandHandler> _logger;

    public DeleteDocumentCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService,
        ILogger<DeleteDocumentCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    /// <summary>
    /// Returns false when no such document of the current organization is left. Other errors are logged and rethrown.
    /// </summary>
    public async Task<bool> HandleAsync(DeleteDocumentCommand request, CancellationToken cancellationToken = default)
    {
        try
        {
            // The context's tenant filter limits the lookup to the current organization's
            // documents that are not deleted yet.
            var document = await _context.Documents
                .FirstOrDefaultAsync(
                    d => d.Id == request.Id,
                    cancellationToken);

            if (document == null)
            {
                _logger.LogWarning("Document {DocumentId} not found for deletion", request.Id);
                return false;
            }

            // Soft delete - set DeletedAt timestamp
            document.DeletedAt = DateTime.UtcNow;
            // This stamp is taken separately from DeletedAt, so the two values can differ by a few
            // ticks.
            document.UpdatedAt = DateTime.UtcNow;

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Soft deleted document {DocumentId}: {FileName}",
                document.Id,
                document.FileName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting document {DocumentId}", request.Id);
            throw;
        }
    }
}
