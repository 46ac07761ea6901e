/*
 * Deletes a location by ID within the current tenant and reports only true or false. The validator
 * runs first, then the tenant-scoped lookup, then the entity's own Delete method followed by
 * SaveChangesAsync. A failed validation, a missing tenant, an unknown ID and any exception all
 * yield false, so callers cannot tell these cases apart.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using NorraTia.Domain.Entities;

namespace NorraTia.Application.Commands.Locations;

public class DeleteLocationCommand : ICommand<bool>
{
    public Guid Id { get; set; }
}

public class DeleteLocationCommandHandler : ICommandHandler<DeleteLocationCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<DeleteLocationCommand> _validator;
    private readonly ILogger<DeleteLocationCommandHandler> _logger;

    public DeleteLocationCommandHandler(
        IApplicationDbContext context,
        IValidator<DeleteLocationCommand> validator,
        ILogger<DeleteLocationCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<bool> HandleAsync(DeleteLocationCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid) return false;

            // A missing tenant throws here, but the catch below turns that into false like every
            // other failure.
            var orgId = _context.CurrentTenantId 
                ?? throw new InvalidOperationException("No organization context available");

            // Filtering on OrganizationId as well as Id means an ID that belongs to another
            // organization behaves as not found.
            var location = await _context.Locations
                .FirstOrDefaultAsync(l => l.Id == command.Id 
                    && l.OrganizationId == orgId, cancellationToken);

            if (location == null)
            {
                return false;
            }

            location.Delete();
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting location {LocationId}", command.Id);
            return false;
        }
    }
}

public class DeleteLocationCommandValidator : AbstractValidator<DeleteLocationCommand>
{
    public DeleteLocationCommandValidator()
    {
        // NotEmpty rejects Guid.Empty, so a command whose Id was never set fails validation and
        // the handler returns false.
        RuleFor(x => x.Id).NotEmpty().WithMessage("Location ID is required");
    }
}
