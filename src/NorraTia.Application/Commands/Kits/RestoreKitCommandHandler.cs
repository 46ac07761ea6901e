/*
 * Restores a kit for the current organization by validating the command, loading the kit scoped to
 * the tenant, calling its Restore method and saving. Every failure becomes false: invalid input, a
 * missing kit, a missing tenant or any exception. Only exceptions are logged; the other cases
 * return false silently.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class RestoreKitCommandHandler : ICommandHandler<RestoreKitCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<RestoreKitCommand> _validator;
    private readonly ILogger<RestoreKitCommandHandler> _logger;

    public RestoreKitCommandHandler(
        IApplicationDbContext context,
        IValidator<RestoreKitCommand> validator,
        ILogger<RestoreKitCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(RestoreKitCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Validation errors are discarded here, so the caller cannot tell this case apart
                // from a missing kit.
                return false;
            }

            // A missing tenant throws, but the catch below turns that into a logged false instead
            // of letting it escape.
            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");
            // Filtering on OrganizationId as well as Id makes a kit of another organization look
            // the same as one that does not exist.
            var kit = await _context.Kits
                .FirstOrDefaultAsync(k => k.Id == command.Id && k.OrganizationId == orgId, cancellationToken);
            
            if (kit == null)
            {
                return false;
            }

            kit.Restore();
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restoring kit {KitId}", command.Id);
            return false;
        }
    }
}
