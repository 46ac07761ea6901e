/*
 * Soft-deletes one operations district by setting its DeletedAt time instead of removing the row.
 * The district is looked up by id within the given organization among districts not already
 * deleted. A miss returns "District not found", and any exception becomes a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class DeleteDistrictCommand : ICommand<DeleteDistrictCommandResult>
{
    public Guid DistrictId { get; set; }
    public Guid OrganizationId { get; set; }
}

public class DeleteDistrictCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class DeleteDistrictCommandHandler : ICommandHandler<DeleteDistrictCommand, DeleteDistrictCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<DeleteDistrictCommandHandler> _logger;

    public DeleteDistrictCommandHandler(IApplicationDbContext context, ILogger<DeleteDistrictCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<DeleteDistrictCommandResult> HandleAsync(DeleteDistrictCommand command, CancellationToken cancellationToken = default)
    {
        try
        {
            // Matching on OrganizationId and DeletedAt null means a district in another
            // organization, or one already deleted, is reported as not found. Deleting the same
            // district twice therefore fails the second time.
            var district = await _context.OperationsDistricts
                .FirstOrDefaultAsync(d => d.Id == command.DistrictId &&
                                          d.OrganizationId == command.OrganizationId &&
                                          d.DeletedAt == null, cancellationToken);

            if (district == null)
            {
                return new DeleteDistrictCommandResult { Success = false, ErrorMessage = "District not found" };
            }

            // Only the timestamp changes. The row stays in the table and is excluded by later
            // DeletedAt == null filters.
            district.DeletedAt = DateTime.UtcNow;
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation("Soft-deleted district {DistrictId}", command.DistrictId);
            return new DeleteDistrictCommandResult { Success = true };
        }
        catch (Exception ex)
        {
            // Logs the requested district id with the exception, including failures during save.
            _logger.LogError(ex, "Error deleting district {DistrictId}", command.DistrictId);
            return new DeleteDistrictCommandResult { Success = false, ErrorMessage = "An error occurred while deleting the district" };
        }
    }
}
