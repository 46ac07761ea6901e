/*
 * Holds a named ruleset document for a layout as a JSON string, together with a version counter,
 * an active flag and a one-time migration stamp.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class LayoutRuleset : BaseEntity, ITenantEntity
{
    public Guid LayoutId { get; private set; }
    public Guid OrganizationId { get; set; }
    public string Name { get; private set; } = string.Empty;
    public string RulesetJson { get; private set; } = "{}";
    public int Version { get; private set; } = 1;
    public bool IsActive { get; private set; } = true;
    public DateTime? MigratedAt { get; private set; }

    private LayoutRuleset() { }

    public static LayoutRuleset Create(Guid layoutId, Guid organizationId, string name, string rulesetJson)
    {
        // Assigns a fresh Id here and fills UpdatedAt as well as CreatedAt, with the version
        // starting at 1 and the ruleset active.
        return new LayoutRuleset
        {
            Id = Guid.NewGuid(),
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            RulesetJson = rulesetJson,
            Version = 1,
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };
    }

    public void UpdateRules(string rulesetJson)
    {
        RulesetJson = rulesetJson;
        // Each rules change bumps the version by one, for example from 1 to 2; renaming or
        // toggling IsActive leaves it alone.
        Version++;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetActive(bool isActive)
    {
        IsActive = isActive;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Rename(string name)
    {
        Name = name;
        UpdatedAt = DateTime.UtcNow;
    }

    public void MarkMigrated()
    {
        // Only the first call stamps MigratedAt and copies it into UpdatedAt; later calls change
        // nothing, not even UpdatedAt.
        if (MigratedAt == null)
        {
            MigratedAt = DateTime.UtcNow;
            UpdatedAt = MigratedAt;
        }
    }
}
