/*
 * Creates an operations district in a subdivision from string input and saves it. The district
 * type text is parsed first; a bad value returns an error without touching the database. The
 * entity is built from its core fields, then the optional fields are applied through a second call
 * only if at least one was given. Any exception during creation or saving becomes a generic
 * failure result.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.Operations;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CreateDistrictCommand : ICommand<CreateDistrictCommandResult>
{
    public Guid OrganizationId { get; set; }
    public Guid SubdivisionId { get; set; }
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the General type name, so a request that leaves this unset creates a General
    /// district.
    /// </summary>
    public string DistrictType { get; set; } = nameof(Domain.Enums.Operations.DistrictType.General);
    public decimal? StartMilepost { get; set; }
    public decimal? EndMilepost { get; set; }
    public string? Supervisor { get; set; }
    public string? Notes { get; set; }
}

public class CreateDistrictCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid DistrictId { get; set; }
}

public class CreateDistrictCommandHandler : ICommandHandler<CreateDistrictCommand, CreateDistrictCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateDistrictCommandHandler> _logger;

    public CreateDistrictCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateDistrictCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateDistrictCommandResult> HandleAsync(
        CreateDistrictCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Parsing ignores case, so "general" matches General. Text that names no member
            // returns an error naming the bad value.
            if (!Enum.TryParse<DistrictType>(command.DistrictType, ignoreCase: true, out var districtType))
            {
                return new CreateDistrictCommandResult
                {
                    Success = false,
                    ErrorMessage = $"Invalid district type: {command.DistrictType}"
                };
            }

            // Create takes only the core fields. Mileposts, supervisor and notes are set
            // afterwards through UpdateDetails.
            var district = OperationsDistrict.Create(
                command.OrganizationId,
                command.SubdivisionId,
                command.Name,
                districtType);

            // UpdateDetails is skipped when no optional value is present. Supervisor or notes that
            // are only whitespace do not trigger it on their own.
            if (command.StartMilepost.HasValue ||
                command.EndMilepost.HasValue ||
                !string.IsNullOrWhiteSpace(command.Supervisor) ||
                !string.IsNullOrWhiteSpace(command.Notes))
            {
                // UpdateDetails also takes name and type, so the same values given to Create are
                // passed again to keep them unchanged.
                district.UpdateDetails(
                    command.Name,
                    districtType,
                    command.StartMilepost,
                    command.EndMilepost,
                    command.Supervisor,
                    command.Notes);
            }

            // The district is added and then saved. Its Id becomes the DistrictId in the result,
            // so a failed save never reports an id.
            await _context.OperationsDistricts.AddAsync(district, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created operations district '{Name}' in subdivision {SubdivisionId}",
                district.Name,
                district.SubdivisionId);

            return new CreateDistrictCommandResult
            {
                Success = true,
                DistrictId = district.Id
            };
        }
        catch (Exception ex)
        {
            // The log records the requested name. The caller gets only the generic message.
            _logger.LogError(ex,
                "Error creating operations district '{Name}'",
                command.Name);

            return new CreateDistrictCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the district"
            };
        }
    }
}
