/*
 * Deletes a kit of the caller's organization by calling the kit's Delete method and saving, and
 * reports the outcome as a bool.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class DeleteKitCommand : ICommand<bool>
{
    public Guid Id { get; set; }
}

public class DeleteKitCommandHandler : ICommandHandler<DeleteKitCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<DeleteKitCommand> _validator;
    private readonly ILogger<DeleteKitCommandHandler> _logger;

    public DeleteKitCommandHandler(
        IApplicationDbContext context,
        IValidator<DeleteKitCommand> validator,
        ILogger<DeleteKitCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    /// <summary>
    /// False stands for several outcomes: failed validation, no kit with that Id in the current
    /// organization, or any exception, including a missing organization, which is logged here. The
    /// caller cannot tell these cases apart.
    /// </summary>
    public async Task<bool> HandleAsync(DeleteKitCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                return false;
            }

            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            var kit = await _context.Kits
                .FirstOrDefaultAsync(k => k.Id == command.Id && k.OrganizationId == orgId, cancellationToken);

            if (kit == null)
            {
                return false;
            }

            // Delete acts on the entity loaded above, and the following SaveChangesAsync persists
            // what it changed. True is returned only after that save completes.
            kit.Delete();
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting kit {KitId}", command.Id);
            return false;
        }
    }
}
