/*
 * Adds one rolling stock item to an existing kit in the caller's organization and returns it as a
 * KitItemDto wrapped in a Result. The handler validates the command and takes the organization
 * from the context's CurrentTenantId. It loads the kit with its items and the rolling stock, both
 * scoped to that organization, refuses a duplicate, then lets the kit create the item and saves.
 * Expected failures come back as Result failure messages. Any exception, including the one thrown
 * for a missing organization, is logged and turned into a generic failure.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Kits;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class AddKitItemCommand : ICommand<NorraTia.Application.Common.Result<KitItemDto>>
{
    public Guid KitId { get; set; }
    public Guid RollingStockId { get; set; }
    public bool MarkInstalled { get; set; }
}

public class AddKitItemCommandHandler : ICommandHandler<AddKitItemCommand, NorraTia.Application.Common.Result<KitItemDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<AddKitItemCommand> _validator;
    private readonly ILogger<AddKitItemCommandHandler> _logger;

    public AddKitItemCommandHandler(
        IApplicationDbContext context,
        IValidator<AddKitItemCommand> validator,
        ILogger<AddKitItemCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<NorraTia.Application.Common.Result<KitItemDto>> HandleAsync(AddKitItemCommand command, CancellationToken cancellationToken)
    {
        try
        {
            // Validation runs before any database access. Failures are grouped by property, so two
            // messages on KitId become one entry, KitId, mapped to both messages.
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                return NorraTia.Application.Common.Result<KitItemDto>.ValidationFailure(
                    validationResult.Errors.GroupBy(e => e.PropertyName)
                        .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray()));
            }

            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            // Items must be included because the duplicate check and AddItem both work on this
            // loaded collection. Without it, an existing item would go unseen.
            var kit = await _context.Kits
                .Include(k => k.Items)
                .FirstOrDefaultAsync(k => k.Id == command.KitId && k.OrganizationId == orgId, cancellationToken);

            if (kit == null)
            {
                return NorraTia.Application.Common.Result<KitItemDto>.Failure("Kit not found");
            }

            var rollingStock = await _context.RollingStocks
                .FirstOrDefaultAsync(r => r.Id == command.RollingStockId && r.OrganizationId == orgId, cancellationToken);

            if (rollingStock == null)
            {
                return NorraTia.Application.Common.Result<KitItemDto>.Failure("Rolling stock not found");
            }

            // Check if item already exists in kit
            if (kit.Items.Any(i => i.RollingStockId == rollingStock.Id))
            {
                return NorraTia.Application.Common.Result<KitItemDto>.Failure("Item already exists in kit");
            }

            var kitItem = kit.AddItem(rollingStock, null, null);
            // The item is marked installed before the save, so its installed state is written in
            // the same SaveChangesAsync call as the new item.
            if (command.MarkInstalled)
            {
                kitItem.MarkInstalled();
            }

            await _context.SaveChangesAsync(cancellationToken);

            // The name, reporting mark, road number, road name and type come from the loaded
            // rolling stock. AddedAt is the item's CreatedAt.
            return NorraTia.Application.Common.Result<KitItemDto>.Success(new KitItemDto
            {
                Id = kitItem.Id,
                KitId = kitItem.KitId,
                RollingStockId = kitItem.RollingStockId,
                RollingStockName = rollingStock.Name,
                ReportingMark = rollingStock.ReportingMark,
                RoadNumber = rollingStock.RoadNumber,
                RoadName = rollingStock.RoadName,
                RollingStockType = rollingStock.Type,
                IsInstalled = kitItem.IsInstalled,
                InstalledAt = kitItem.InstalledAt,
                AddedAt = kitItem.CreatedAt
            });
        }
        catch (Exception ex)
        {
            // The command's ids go to the log, while the caller receives only the generic message
            // below.
            _logger.LogError(ex, "Error adding item {RollingStockId} to kit {KitId}", command.RollingStockId, command.KitId);
            return NorraTia.Application.Common.Result<KitItemDto>.Failure("An error occurred while adding the item to the kit");
        }
    }
}
