/*
 * Removes one item from a kit in the caller's organization, identified by both the kit Id and the
 * kit item Id, and reports the outcome as a bool. The kit is loaded with its items, and the item
 * is found among them. The kit itself then performs the removal before the save.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class RemoveKitItemCommand : ICommand<bool>
{
    public Guid KitId { get; set; }
    public Guid KitItemId { get; set; }
}

public class RemoveKitItemCommandHandler : ICommandHandler<RemoveKitItemCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<RemoveKitItemCommand> _validator;
    private readonly ILogger<RemoveKitItemCommandHandler> _logger;

    public RemoveKitItemCommandHandler(
        IApplicationDbContext context,
        IValidator<RemoveKitItemCommand> validator,
        ILogger<RemoveKitItemCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    /// <summary>
    /// Returns false on failed validation, a kit not found in the current organization, an item Id
    /// that is not in that kit, or any logged exception.
    /// </summary>
    public async Task<bool> HandleAsync(RemoveKitItemCommand command, CancellationToken cancellationToken)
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
                .Include(k => k.Items)
                .FirstOrDefaultAsync(k => k.Id == command.KitId && k.OrganizationId == orgId, cancellationToken);

            if (kit == null)
            {
                return false;
            }

            var kitItem = kit.Items.FirstOrDefault(i => i.Id == command.KitItemId);
            if (kitItem == null)
            {
                return false;
            }

            // RemoveItem is keyed by rolling stock Id, not by item Id, so the item found above
            // supplies that key. AddKitItem refuses a second item with the same rolling stock, so
            // for items added that way the key matches one item.
            kit.RemoveItem(kitItem.RollingStockId);
            await _context.SaveChangesAsync(cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing kit item {KitItemId} from kit {KitId}", command.KitItemId, command.KitId);
            return false;
        }
    }
}
