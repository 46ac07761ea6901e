/*
 * Updates one railroad division's details for an organization and saves them. The handler looks up
 * a non-deleted division by id and organization and returns "Division not found" when none
 * matches. Otherwise it passes every command field straight to UpdateDetails and saves, with no
 * field validated here. Any exception is logged with the division id and turned into a generic
 * failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class UpdateDivisionCommand : ICommand<UpdateDivisionCommandResult>
{
    public Guid DivisionId { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Defaults to an empty string, which is forwarded as is when the caller omits a name.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    public string? Superintendent { get; set; }
    public string? HeadquartersCity { get; set; }
    /// <summary>
    /// Passed through unchanged, so an omitted value arrives as 0.
    /// </summary>
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}

public class UpdateDivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateDivisionCommandHandler : ICommandHandler<UpdateDivisionCommand, UpdateDivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<UpdateDivisionCommandHandler> _logger;

    public UpdateDivisionCommandHandler(
        IApplicationDbContext context,
        ILogger<UpdateDivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<UpdateDivisionCommandResult> HandleAsync(
        UpdateDivisionCommand command, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Filtering on OrganizationId means a division id from another organization behaves
            // like a missing one.
            var division = await _context.RailroadDivisions
                .FirstOrDefaultAsync(d => d.Id == command.DivisionId 
                    && d.OrganizationId == command.OrganizationId
                    && d.DeletedAt == null, cancellationToken);

            if (division == null)
            {
                return new UpdateDivisionCommandResult
                {
                    Success = false,
                    ErrorMessage = "Division not found"
                };
            }

            division.UpdateDetails(
                command.Name,
                command.Abbreviation,
                command.Superintendent,
                command.HeadquartersCity,
                command.SortOrder,
                command.Notes);

            // Nothing is written until this call; if it throws, the catch reports a generic error
            // rather than the database message.
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Updated railroad division {DivisionId}",
                command.DivisionId);

            return new UpdateDivisionCommandResult
            {
                Success = true
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating railroad division {DivisionId}", command.DivisionId);
            return new UpdateDivisionCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while updating the division"
            };
        }
    }
}
