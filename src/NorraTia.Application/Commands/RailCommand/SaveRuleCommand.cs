/*
 * Inserts or replaces one event rule inside a ruleset whose rules are kept as a JSON document on a
 * layout ruleset row that has not been deleted. The handler loads the row and reads its JSON into
 * a definition. It then matches the incoming rule by name, writes the serialized definition back
 * through UpdateRules and saves.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.RailCommand.Rules;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class SaveRuleCommand : ICommand<SaveRuleResult>
{
    public Guid RulesetId { get; set; }
    public RuleDefinition Rule { get; set; } = null!;
}

public class SaveRuleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class SaveRuleCommandHandler : ICommandHandler<SaveRuleCommand, SaveRuleResult>
{
    private readonly IApplicationDbContext _context;

    public SaveRuleCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<SaveRuleResult> HandleAsync(SaveRuleCommand command, CancellationToken ct = default)
    {
        var ruleset = await _context.LayoutRulesets
            .FirstOrDefaultAsync(r => r.Id == command.RulesetId && r.DeletedAt == null, ct);

        if (ruleset == null)
        {
            return new SaveRuleResult { Success = false, ErrorMessage = "Ruleset not found" };
        }

        RulesetDefinition definition;
        try
        {
            // A null result and any deserialization exception both lead to a fresh definition
            // built from only the row's Id and Name, so rules in unreadable JSON are not carried
            // over.
            definition = JsonSerializer.Deserialize<RulesetDefinition>(ruleset.RulesetJson)
                ?? new RulesetDefinition { Id = ruleset.Id, Name = ruleset.Name };
        }
        catch
        {
            definition = new RulesetDefinition { Id = ruleset.Id, Name = ruleset.Name };
        }

        // Rules are keyed by Name with ordinal, case-sensitive equality. A match overwrites the
        // first rule with that name in place and keeps its position; otherwise the rule is
        // appended at the end.
        var existingIndex = definition.EventRules.FindIndex(r => r.Name == command.Rule.Name);
        if (existingIndex >= 0)
        {
            definition.EventRules[existingIndex] = command.Rule;
        }
        else
        {
            definition.EventRules.Add(command.Rule);
        }

        ruleset.UpdateRules(JsonSerializer.Serialize(definition));
        await _context.SaveChangesAsync(ct);

        return new SaveRuleResult { Success = true };
    }
}
