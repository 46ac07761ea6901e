/*
 * Stores an organization's reusable message text and fills its double-brace placeholders on
 * request. Create and Update keep a non-blank name and content, store the name trimmed and the
 * shortcut lowercased, and every mutator stamps UpdatedAt. RecordUsage counts how often the
 * template is used, and ApplyVariables returns filled text without changing the stored content.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Dpp;

/// <summary>
/// Message templates for outreach and responses
/// </summary>
public class DppMessageTemplate : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public virtual Organization Organization { get; private set; } = null!;

    /// <summary>
    /// Template name
    /// </summary>
    public string Name { get; private set; } = string.Empty;

    /// <summary>
    /// Template content (supports variables like {{name}}, {{brand}})
    /// </summary>
    public string Content { get; private set; } = string.Empty;

    /// <summary>
    /// Category for organization
    /// </summary>
    public string? Category { get; private set; }

    /// <summary>
    /// Shortcut/quick access code
    /// </summary>
    public string? Shortcut { get; private set; }

    /// <summary>
    /// Whether template is active
    /// </summary>
    public bool IsActive { get; private set; } = true;

    /// <summary>
    /// Usage count
    /// </summary>
    public int UseCount { get; private set; }

    /// <summary>
    /// Last used
    /// </summary>
    public DateTime? LastUsedAt { get; private set; }

    // Navigation
    public virtual ICollection<DppAutoResponse> AutoResponses { get; private set; } = new List<DppAutoResponse>();

    public DppMessageTemplate() { }

    public static DppMessageTemplate Create(
        Guid organizationId,
        string name,
        string content,
        string? category = null,
        string? shortcut = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Template name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(content))
            throw new ArgumentException("Template content is required", nameof(content));

        // The shortcut is lowercased with the invariant culture, so "Thx" and "THX" are stored the
        // same way; a null shortcut stays null.
        return new DppMessageTemplate
        {
            OrganizationId = organizationId,
            Name = name.Trim(),
            Content = content,
            Category = category,
            Shortcut = shortcut?.ToLowerInvariant(),
            CreatedAt = DateTime.UtcNow
        };
    }

    public void Update(
        string? name = null,
        string? content = null,
        string? category = null,
        string? shortcut = null)
    {
        // A null or blank name or content is ignored. Category and shortcut are replaced whenever
        // they are non-null, so an empty string sets them to empty, but they cannot be set back to
        // null here.
        if (!string.IsNullOrWhiteSpace(name))
            Name = name.Trim();

        if (!string.IsNullOrWhiteSpace(content))
            Content = content;

        if (category != null)
            Category = category;

        if (shortcut != null)
            Shortcut = shortcut.ToLowerInvariant();

        UpdatedAt = DateTime.UtcNow;
    }

    public void RecordUsage()
    {
        UseCount++;
        LastUsedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Deactivate()
    {
        IsActive = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void Activate()
    {
        IsActive = true;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Apply variables to template content
    /// </summary>
    public string ApplyVariables(Dictionary<string, string> variables)
    {
        var result = Content;
        foreach (var (key, value) in variables)
        {
            // The interpolation wraps the key in double braces, so key "name" searches for
            // "{{name}}", and the case-insensitive match also replaces "{{NAME}}". Keys are
            // applied in dictionary order, so text inserted by one value can itself be replaced by
            // a later key. Placeholders with no entry are left as written.
            result = result.Replace($"{{{{{key}}}}}", value, StringComparison.OrdinalIgnoreCase);
        }
        return result;
    }
}
