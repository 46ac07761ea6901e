/*
 * Creates a layout ruleset for the current organization. The handler first checks that the layout
 * belongs to the tenant and is not soft-deleted. It then builds an empty version-1 rule definition
 * with no event rules and stores it as compact JSON on a new LayoutRuleset row. One save call
 * persists the row, and the handler returns the new entity's id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;
using System.Text.Json;

namespace NorraTia.Application.Commands.RailCommand;

public class CreateRulesetCommand : ICommand<CreateRulesetResult>
{
    public Guid LayoutId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? RailroadName { get; set; }
    public InventoryEra? MinEra { get; set; }
    public InventoryEra? MaxEra { get; set; }
    /// <summary>
    /// Copied only into the serialized definition; nothing here checks that the parent ruleset
    /// exists.
    /// </summary>
    public Guid? ParentRulesetId { get; set; }
}

public class CreateRulesetResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public Guid RulesetId { get; set; }
}

public class CreateRulesetCommandHandler : ICommandHandler<CreateRulesetCommand, CreateRulesetResult>
{
    private readonly IApplicationDbContext _db;
    private readonly ICurrentUserService _currentUser;
    private readonly ITenantService _tenantService;

    public CreateRulesetCommandHandler(IApplicationDbContext db, ICurrentUserService currentUser, ITenantService tenantService)
    {
        _db = db;
        _currentUser = currentUser;
        _tenantService = tenantService;
    }

    public async Task<CreateRulesetResult> HandleAsync(CreateRulesetCommand command, CancellationToken ct = default)
    {
        // Verify the layout belongs to the current org
        var tenantId = _tenantService.GetCurrentTenantId();
        // A layout that belongs to another organization, is soft-deleted or does not exist all
        // produce the same failure result, so callers cannot tell these cases apart.
        var layoutExists = await _db.Layouts
            .AnyAsync(l => l.Id == command.LayoutId && l.OrganizationId == tenantId && l.DeletedAt == null, ct);

        if (!layoutExists)
        {
            return new CreateRulesetResult
            {
                Success = false,
                ErrorMessage = "Layout not found or access denied"
            };
        }

        var rulesetId = Guid.NewGuid();

        // Define an empty default ruleset structure
        var rulesetDef = new Domain.RailCommand.Rules.RulesetDefinition
        {
            Id = rulesetId,
            Name = command.Name,
            RailroadName = command.RailroadName,
            MinEra = command.MinEra,
            MaxEra = command.MaxEra,
            ParentRulesetId = command.ParentRulesetId,
            Version = 1,
            IsSystem = false,
            EventRules = new List<Domain.RailCommand.Rules.RuleDefinition>()
        };

        // With no naming policy set, System.Text.Json keeps the C# property names as they are, and
        // WriteIndented = false writes the JSON on a single line.
        var serialized = JsonSerializer.Serialize(rulesetDef, new JsonSerializerOptions { WriteIndented = false });

        // The JSON string built above is passed as the ruleset's stored content, next to the
        // layout id, tenant id and name.
        var entity = Domain.Entities.RailCommand.LayoutRuleset.Create(
            command.LayoutId,
            _tenantService.GetCurrentTenantId(),
            command.Name,
            serialized);

        _db.LayoutRulesets.Add(entity);
        await _db.SaveChangesAsync(ct);

        return new CreateRulesetResult
        {
            Success = true,
            RulesetId = entity.Id
        };
    }
}
