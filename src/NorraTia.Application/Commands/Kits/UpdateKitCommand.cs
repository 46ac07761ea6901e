/*
 * Defines a partial update of a kit and its handler. The handler validates the command and loads
 * the tenant's kit with its items and their rolling stock. It rejects a rename that clashes with
 * another kit of the same organization, merges the supplied fields over the current ones and
 * applies the active flag by deleting or restoring. It then saves and maps the kit into a detail
 * DTO. Expected failures come back as Result failures; exceptions are logged and turned into a
 * generic message.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Kits;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

/// <summary>
/// A null property means leave that value unchanged; Id selects the kit to update.
/// </summary>
public class UpdateKitCommand : ICommand<Result<KitDetailDto>>
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
    public bool? IsActive { get; set; }
}

public class UpdateKitCommandHandler : ICommandHandler<UpdateKitCommand, Result<KitDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<UpdateKitCommand> _validator;
    private readonly ILogger<UpdateKitCommandHandler> _logger;

    public UpdateKitCommandHandler(
        IApplicationDbContext context,
        IValidator<UpdateKitCommand> validator,
        ILogger<UpdateKitCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<Result<KitDetailDto>> HandleAsync(UpdateKitCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                // Errors are grouped by property name into arrays of messages, so two rules
                // failing on Name give a single Name key holding both messages.
                return Result<KitDetailDto>.ValidationFailure(
                    validationResult.Errors.GroupBy(e => e.PropertyName)
                        .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray()));
            }

            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");
            // Items and their RollingStock are loaded eagerly because the DTO built after saving
            // reads RollingStock fields for every item.
            var kit = await _context.Kits
                .Include(k => k.Items)
                    .ThenInclude(i => i.RollingStock)
                .FirstOrDefaultAsync(k => k.Id == command.Id && k.OrganizationId == orgId, cancellationToken);
            
            if (kit == null)
            {
                return Result<KitDetailDto>.Failure("Kit not found");
            }

            // Check for name conflict if name is being updated
            if (!string.IsNullOrWhiteSpace(command.Name) && 
                !command.Name.Equals(kit.Name, StringComparison.OrdinalIgnoreCase))
            {
                // This only runs when the new name differs from the current one ignoring case, so
                // recasing the kit's own name skips it. The query excludes the kit itself, and its
                // equality is evaluated by the database, so its case handling follows the column
                // collation.
                var nameExists = await _context.Kits
                    .AnyAsync(k => k.Id != kit.Id && 
                                   k.OrganizationId == orgId && 
                                   k.Name == command.Name, 
                        cancellationToken);

                if (nameExists)
                {
                    return Result<KitDetailDto>.Failure("A kit with that name already exists");
                }
            }

            // The ?? operator only replaces null, so an empty string or an empty Tags list is
            // passed on as given rather than keeping the current value.
            kit.UpdateDetails(
                command.Name ?? kit.Name,
                command.Description ?? kit.Description,
                command.Category ?? kit.Category,
                command.Tags ?? kit.Tags,
                command.Notes ?? kit.Notes);

            // False calls Delete even on a kit that is already deleted. True calls Restore only
            // when DeletedAt is set. Null leaves the state alone.
            if (command.IsActive.HasValue && !command.IsActive.Value)
            {
                kit.Delete();
            }
            else if (command.IsActive.HasValue && command.IsActive.Value && kit.DeletedAt.HasValue)
            {
                kit.Restore();
            }

            await _context.SaveChangesAsync(cancellationToken);

            // IsActive is read from DeletedAt after the change above. ItemCount counts all items
            // and InstalledCount only those with IsInstalled, so 5 items with 2 installed give 5
            // and 2.
            return Result<KitDetailDto>.Success(new KitDetailDto
            {
                Id = kit.Id,
                OrganizationId = kit.OrganizationId,
                Name = kit.Name,
                Description = kit.Description,
                Category = kit.Category,
                Tags = kit.Tags.ToList(),
                Notes = kit.Notes,
                ItemCount = kit.Items.Count,
                InstalledCount = kit.Items.Count(i => i.IsInstalled),
                IsActive = !kit.DeletedAt.HasValue,
                CreatedAt = kit.CreatedAt,
                UpdatedAt = kit.UpdatedAt,
                Items = kit.Items.Select(i => new KitItemDto
                {
                    Id = i.Id,
                    KitId = i.KitId,
                    RollingStockId = i.RollingStockId,
                    RollingStockName = i.RollingStock.Name,
                    ReportingMark = i.RollingStock.ReportingMark,
                    RoadNumber = i.RollingStock.RoadNumber,
                    RoadName = i.RollingStock.RoadName,
                    RollingStockType = i.RollingStock.Type,
                    IsInstalled = i.IsInstalled,
                    InstalledAt = i.InstalledAt,
                    AddedAt = i.CreatedAt
                }).ToList()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating kit {KitId}", command.Id);
            // The exception detail goes only to the log; callers always get this fixed message.
            return Result<KitDetailDto>.Failure("An error occurred while updating the kit");
        }
    }
}
