/*
 * Creates a railroad division on a layout and saves it. The entity is built from organization,
 * layout, name and abbreviation, and the remaining optional fields are applied through a second
 * call only when at least one is set. Any exception is logged and returned as a generic failure,
 * not thrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

public class CreateDivisionCommand : ICommand<CreateDivisionCommandResult>
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Abbreviation { get; set; }
    public string? Superintendent { get; set; }
    public string? HeadquartersCity { get; set; }
    /// <summary>
    /// Zero counts as "not given". A request whose only optional value is SortOrder 0 does not call
    /// UpdateDetails.
    /// </summary>
    public int SortOrder { get; set; }
    public string? Notes { get; set; }
}

public class CreateDivisionCommandResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid DivisionId { get; set; }
}

public class CreateDivisionCommandHandler : ICommandHandler<CreateDivisionCommand, CreateDivisionCommandResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateDivisionCommandHandler> _logger;

    public CreateDivisionCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateDivisionCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<CreateDivisionCommandResult> HandleAsync(
        CreateDivisionCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var division = RailroadDivision.Create(
                command.OrganizationId,
                command.LayoutId,
                command.Name,
                command.Abbreviation);

            // For example, a request with just SortOrder 3 calls UpdateDetails. The call passes
            // Name and Abbreviation again so they stay as Create set them.
            if (!string.IsNullOrWhiteSpace(command.Superintendent) ||
                !string.IsNullOrWhiteSpace(command.HeadquartersCity) ||
                !string.IsNullOrWhiteSpace(command.Notes) ||
                command.SortOrder != 0)
            {
                division.UpdateDetails(
                    command.Name,
                    command.Abbreviation,
                    command.Superintendent,
                    command.HeadquartersCity,
                    command.SortOrder,
                    command.Notes);
            }

            // Saving happens after the details are applied, so one save writes the finished
            // division.
            await _context.RailroadDivisions.AddAsync(division, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created railroad division '{Name}' on layout {LayoutId}",
                division.Name,
                division.LayoutId);

            return new CreateDivisionCommandResult
            {
                Success = true,
                DivisionId = division.Id
            };
        }
        catch (Exception ex)
        {
            // Any exception during create or save ends here. The caller receives no DivisionId.
            _logger.LogError(ex,
                "Error creating railroad division '{Name}'",
                command.Name);

            return new CreateDivisionCommandResult
            {
                Success = false,
                ErrorMessage = "An error occurred while creating the division"
            };
        }
    }
}
