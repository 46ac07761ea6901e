/*
 * Updates one operations district's details after checking that the district belongs to the
 * organization and is not soft-deleted, and that the district type text names a DistrictType
 * value. The lookup comes first, so a missing district reports not found even when the type is
 * also invalid. The validated fields go to the entity's UpdateDetails and are saved in one call;
 * any exception becomes a generic failure.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Enums.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class UpdateDistrictCommand : ICommand<UpdateDistrictCommandResult>
{
    public Guid DistrictId { get; set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Parsed case-insensitively into DistrictType; a caller that leaves it unset sends "General".
    /// </summary>
    public string DistrictType { get; set; } = "General";
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    public string? Supervisor { get; set; }
    public string? Notes { get; set; }
}

public class UpdateDistrictCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateDistrictCommandHandler : ICommandHandler<UpdateDistrictCommand, UpdateDistrictCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateDistrictCommandHandler> _logger;

    public UpdateDistrictCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateDistrictCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateDistrictCommandResult> HandleAsync(
        UpdateDistrictCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var district = await _context.OperationsDistricts
                .FirstOrDefaultAsync(d => d.Id == command.DistrictId 
                    && d.OrganizationId == command.OrganizationId
                    && d.DeletedAt == null, cancellationToken);

            if (district == null)
            {
                return new UpdateDistrictCommandResult
                {
                    Success = false,
                    ErrorMessage = "District not found"
                };
            }

            // Names are matched ignoring case, and Enum.TryParse also accepts numeric strings, so
            // a digit string parses even when no member has that value.
            if (!Enum.TryParse<DistrictType>(command.DistrictType, true, out var districtType))
            {
                return new UpdateDistrictCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid district type: {command.DistrictType}"
                };
            }

            // Mileposts, supervisor and notes are passed as given, nulls included; this handler
            // does not compare StartMilepost with EndMilepost.
            district.UpdateDetails(
                command.Name,
                districtType,
                command.StartMilepost,
                command.EndMilepost,
                command.Supervisor,
                command.Notes);

            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated operations district {DistrictId}",
                command.DistrictId);

            return new UpdateDistrictCommandResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating operations district {DistrictId}", command.DistrictId);
            // A save or lookup exception surfaces to callers only as this fixed message; the
            // detail goes to the log.
            return new UpdateDistrictCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the district"
            };
        }
    }
}
