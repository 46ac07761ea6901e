/*
 * Keeps a named snapshot of a layout's state as a JSON string, together with the fast clock time
 * it was taken at, an optional thumbnail and a canonical flag. Create requires a non-blank name
 * and JSON. Later calls can rename the snapshot, toggle the canonical flag or set the thumbnail,
 * and each of them stamps UpdatedAt. GetState turns the stored JSON back into a type the caller
 * chooses.
 */
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities;

public class SavedLayoutState : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid LayoutId { get; private set; }
    public virtual Layout Layout { get; private set; } = null!;
    
    public string Name { get; private set; } = string.Empty;
    public string? Description { get; private set; }
    public bool IsCanonical { get; private set; }
    public string StateJson { get; private set; } = string.Empty;
    public DateTime FastClockTime { get; private set; }
    public string? ThumbnailUrl { get; private set; }

    private SavedLayoutState() { }

    public static SavedLayoutState Create(
        Guid layoutId,
        Guid organizationId,
        string name,
        string stateJson,
        DateTime fastClockTime,
        bool isCanonical = false,
        string? description = null,
        string? thumbnailUrl = null,
        string? createdBy = null)
    {
        // Name and stateJson are stored exactly as passed, without trimming; layoutId and
        // organizationId are not checked here.
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Save name is required", nameof(name));

        if (string.IsNullOrWhiteSpace(stateJson))
            throw new ArgumentException("State JSON is required", nameof(stateJson));

        return new SavedLayoutState
        {
            LayoutId = layoutId,
            OrganizationId = organizationId,
            Name = name,
            Description = description,
            IsCanonical = isCanonical,
            StateJson = stateJson,
            FastClockTime = fastClockTime,
            ThumbnailUrl = thumbnailUrl,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    public void Update(string name, string? description = null, string? updatedBy = null)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Save name is required", nameof(name));

        Name = name;
        // Description is overwritten, so calling Update with only a name clears any existing
        // description.
        Description = description;
        UpdatedAt = DateTime.UtcNow;
        UpdatedBy = updatedBy;
    }

    /// <summary>
    /// Changes only this row's flag; other saved states of the same layout are not touched here.
    /// </summary>
    public void SetAsCanonical()
    {
        IsCanonical = true;
        UpdatedAt = DateTime.UtcNow;
    }

    public void ClearCanonical()
    {
        IsCanonical = false;
        UpdatedAt = DateTime.UtcNow;
    }

    public void SetThumbnail(string? thumbnailUrl)
    {
        ThumbnailUrl = thumbnailUrl;
        UpdatedAt = DateTime.UtcNow;
    }

    public T? GetState<T>() where T : class
    {
        if (string.IsNullOrWhiteSpace(StateJson))
            return null;

        // Property names match case-insensitively, so a "fastClock" key fills a FastClock
        // property. Malformed JSON makes the serializer throw JsonException, and a JSON literal
        // null yields null.
        return JsonSerializer.Deserialize<T>(StateJson, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });
    }
}
