/*
 * Creates a kit for the caller's organization and returns its details as a KitDetailDto in a
 * Result. After validation, the organization comes from CurrentTenantId. A kit with the same name
 * in that organization stops the request. Kit.Create builds the entity from the command's name,
 * description and category. Tags and notes are applied in a second step through UpdateDetails
 * before the kit is added and saved. Any exception is logged and returned as a generic failure.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.Kits;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Kits;

public class CreateKitCommand : ICommand<NorraTia.Application.Common.Result<KitDetailDto>>
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Category { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
}

public class CreateKitCommandHandler : ICommandHandler<CreateKitCommand, NorraTia.Application.Common.Result<KitDetailDto>>
{
    private readonly IApplicationDbContext _context;
    private readonly IValidator<CreateKitCommand> _validator;
    private readonly ILogger<CreateKitCommandHandler> _logger;

    public CreateKitCommandHandler(
        IApplicationDbContext context,
        IValidator<CreateKitCommand> validator,
        ILogger<CreateKitCommandHandler> logger)
    {
        _context = context;
        _validator = validator;
        _logger = logger;
    }

    public async Task<NorraTia.Application.Common.Result<KitDetailDto>> HandleAsync(CreateKitCommand command, CancellationToken cancellationToken)
    {
        try
        {
            var validationResult = await _validator.ValidateAsync(command, cancellationToken);
            if (!validationResult.IsValid)
            {
                return NorraTia.Application.Common.Result<KitDetailDto>.ValidationFailure(
                    validationResult.Errors.GroupBy(e => e.PropertyName)
                        .ToDictionary(g => g.Key, g => g.Select(e => e.ErrorMessage).ToArray()));
            }

            var orgId = _context.CurrentTenantId ?? throw new InvalidOperationException("No organization context available");

            // Name uniqueness is checked only within the current organization, by plain equality
            // in the query.
            var exists = await _context.Kits.AnyAsync(k => k.OrganizationId == orgId && k.Name == command.Name, cancellationToken);
            if (exists)
            {
                return NorraTia.Application.Common.Result<KitDetailDto>.Failure("A kit with that name already exists");
            }

            var kit = Kit.Create(orgId, command.Name, command.Description, command.Category);

            // UpdateDetails runs only when there is at least one tag or the notes are not blank.
            // It receives the kit's own name, description and category, so those stay as Create
            // set them. For example, an empty Tags list with Notes of only spaces skips the call
            // entirely.
            if ((command.Tags != null && command.Tags.Count > 0) || !string.IsNullOrWhiteSpace(command.Notes))
            {
                kit.UpdateDetails(kit.Name, kit.Description, kit.Category, command.Tags, command.Notes);
            }

            await _context.Kits.AddAsync(kit, cancellationToken);
            await _context.SaveChangesAsync(cancellationToken);

            // The DTO is built from the entity after saving. Its counts are taken from kit.Items,
            // and Items is sent as a new empty list.
            return NorraTia.Application.Common.Result<KitDetailDto>.Success(new KitDetailDto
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
                Items = new List<KitItemDto>()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating kit {Name}", command.Name);
            return NorraTia.Application.Common.Result<KitDetailDto>.Failure("An error occurred while creating the kit");
        }
    }
}
