/*
 * Turns a CreateCarrierCommand into a saved NPC carrier. It rejects an empty mode list, serializes
 * the modes to a JSON array of their names, builds the entity through Carrier.CreateNpc, adds it
 * to the context, saves, and returns the new id. An ArgumentException thrown anywhere in that path
 * becomes a failed Result carrying its message, and any other exception reaches the caller.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.Economy;
using NorraTia.SharedKernel;
using System.Linq;
using System.Text.Json;

namespace NorraTia.Application.Commands.Economy;

/// <summary>
/// Handler for creating a Carrier.
/// </summary>
public class CreateCarrierCommandHandler : ICommandHandler<CreateCarrierCommand, Result<CreateCarrierResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ILogger<CreateCarrierCommandHandler> _logger;

    public CreateCarrierCommandHandler(
        IApplicationDbContext context,
        ILogger<CreateCarrierCommandHandler> logger)
    {
        _context = context;
        _logger = logger;
    }

    public async Task<Result<CreateCarrierResult>> HandleAsync(
        CreateCarrierCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Repeats the validator's non-empty rule, so an empty list also fails here whether or
            // not the validator ran.
            if (command.ModesOperated.Count == 0)
            {
                return Result<CreateCarrierResult>.Failure("At least one operated mode is required.");
            }

            // Modes are stored by enum name, not number, so two modes give a JSON array of two
            // strings.
            var modesJson = JsonSerializer.Serialize(command.ModesOperated.Select(m => m.ToString()).ToList());

            var carrier = Carrier.CreateNpc(
                command.Name,
                command.ReportingMark,
                command.IataCode,
                command.ImoCode,
                modesJson,
                command.FoundedYear,
                command.DissolvedYear,
                command.ParentCorporationId,
                command.OrganizationId);

            _context.Carriers.Add(carrier);
            await _context.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Created Carrier {CarrierId} ({Name})",
                carrier.Id, carrier.Name);

            return Result<CreateCarrierResult>.Success(new CreateCarrierResult { Id = carrier.Id });
        }
        catch (ArgumentException ex)
        {
            _logger.LogWarning(ex, "Invalid CreateCarrierCommand for {Name}", command.Name);
            // The exception message becomes the failure text seen by the caller.
            return Result<CreateCarrierResult>.Failure(ex.Message);
        }
    }
}
