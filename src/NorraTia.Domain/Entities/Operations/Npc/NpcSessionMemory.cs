/*
 * Stores one NPC's session-scoped memory note, keyed by organization, operations session, persona
 * and a hierarchical path, with tags, a 1–10 importance and an optional map location. Create
 * checks every required input and trims text before storing it. UpdateContent and SetLocation
 * change the note later, and each appends a reason/author/time entry to MutationHistoryJson
 * through AppendMutationHistory. Tags and history are JSON array strings rather than collections,
 * and each writer validates or rebuilds that text itself. Delete only stamps the deletion fields
 * and leaves the content in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// Session-tier NPC memory note.
///
/// The path field is a hierarchical key such as `mission/findings/north-gate-corrosion`.
///
/// `LastModifiedStep` tracks which orchestrator step last touched the note.
/// </summary>
public class NpcSessionMemory : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    public Guid NpcPersonaId { get; private set; }

    public string Path { get; private set; } = string.Empty;
    public string Title { get; private set; } = string.Empty;
    public string Content { get; private set; } = string.Empty;
    /// <summary>
    /// Create and UpdateContent run ValidateJsonArray before assigning this, so it always holds
    /// JSON array text.
    /// </summary>
    public string TagsJson { get; private set; } = "[]";
    public int Importance { get; private set; } = 5;
    /// <summary>
    /// A non-negative step number. UpdateContent overwrites it with the caller's current step and
    /// does not require the new step to be larger than the old one.
    /// </summary>
    public int LastModifiedStep { get; private set; }
    public string? LocationName { get; private set; }
    public float? LocationX { get; private set; }
    public float? LocationY { get; private set; }
    public string MutationHistoryJson { get; private set; } = "[]";

    private NpcSessionMemory() { } // EF Core

    /// <summary>
    /// Length limits are checked on the untrimmed path and title, so a value padded past 256
    /// characters is rejected even if its trimmed form would fit. A null tagsJson becomes "[]", but
    /// an explicit blank string fails ValidateJsonArray. A blank locationName is stored as null.
    /// </summary>
    public static NpcSessionMemory Create(
        Guid organizationId,
        Guid opsSessionId,
        Guid npcPersonaId,
        string path,
        string title,
        string content,
        int lastModifiedStep,
        string? locationName = null,
        float? locationX = null,
        float? locationY = null,
        string? tagsJson = null,
        int importance = 5,
        string? createdBy = null)
    {
        ValidateGuid(organizationId, nameof(organizationId));
        ValidateGuid(opsSessionId, nameof(opsSessionId));
        ValidateGuid(npcPersonaId, nameof(npcPersonaId));
        ValidatePath(path);
        ValidateTitle(title);
        ValidateNonEmpty(content, nameof(content));
        ValidateImportance(importance);
        ValidateStep(lastModifiedStep);
        string tags = tagsJson ?? "[]";
        ValidateJsonArray(tags, nameof(tagsJson));

        return new NpcSessionMemory
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            NpcPersonaId = npcPersonaId,
            Path = path.Trim(),
            Title = title.Trim(),
            Content = content.Trim(),
            LocationName = string.IsNullOrWhiteSpace(locationName) ? null : locationName.Trim(),
            LocationX = locationX,
            LocationY = locationY,
            TagsJson = tags.Trim(),
            Importance = importance,
            LastModifiedStep = lastModifiedStep,
            MutationHistoryJson = "[]", // empty history on first write
            CreatedAt = System.DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// A blank reason is recorded in the history as "content-update". A null newImportance or
    /// newTagsJson keeps the current value, and a non-null value must pass the same checks as in
    /// Create.
    /// </summary>
    public void UpdateContent(
        string newContent,
        int currentStep,
        string mutatedBy,
        string? reason = null,
        int? newImportance = null,
        string? newTagsJson = null)
    {
        ValidateNonEmpty(newContent, nameof(newContent));
        ValidateStep(currentStep);
        if (string.IsNullOrWhiteSpace(mutatedBy))
        {
            throw new ArgumentException("MutatedBy is required", nameof(mutatedBy));
        }

        Content = newContent.Trim();
        LastModifiedStep = currentStep;
        if (newImportance.HasValue)
        {
            ValidateImportance(newImportance.Value);
            Importance = newImportance.Value;
        }
        if (newTagsJson is not null)
        {
            ValidateJsonArray(newTagsJson, nameof(newTagsJson));
            TagsJson = newTagsJson.Trim();
        }
        AppendMutationHistory(string.IsNullOrWhiteSpace(reason) ? "content-update" : reason.Trim(), mutatedBy.Trim());
        UpdatedAt = System.DateTime.UtcNow;
        UpdatedBy = mutatedBy.Trim();
    }

    /// <summary>
    /// Coordinates are stored as given, including null, with no range check, and a blank name
    /// clears LocationName to null. The call records a "location-set" history entry.
    /// </summary>
    public void SetLocation(string? name, float? x, float? y, string mutatedBy)
    {
        if (string.IsNullOrWhiteSpace(mutatedBy))
        {
            throw new ArgumentException("MutatedBy is required", nameof(mutatedBy));
        }
        LocationName = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
        LocationX = x;
        LocationY = y;
        AppendMutationHistory("location-set", mutatedBy.Trim());
        UpdatedAt = System.DateTime.UtcNow;
        UpdatedBy = mutatedBy.Trim();
    }

    /// <summary>
    /// Content and history are left unchanged, and no history entry is appended.
    /// </summary>
    public void Delete(string? deletedBy = null)
    {
        DeletedAt = System.DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Rebuilds the whole history on every write: it parses the stored array, clones each element,
    /// adds the new entry and serializes the list back. The clones are needed because a JsonElement
    /// points into its JsonDocument, which the using declaration disposes when its scope ends.
    /// </summary>
    private void AppendMutationHistory(string reason, string mutatedBy)
    {
        List<JsonElement>? history = null;
        try
        {
            using JsonDocument existing = JsonDocument.Parse(MutationHistoryJson);
            if (existing.RootElement.ValueKind == JsonValueKind.Array)
            {
                history = existing.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
            }
        }
        catch (JsonException)
        {
            // Corrupt history is non-fatal — reinitialize.
        }

        // If the stored text was malformed or its root was not an array, the earlier entries are
        // dropped and the history restarts with only this entry. Example: starting from "[]", one
        // call yields a one-element array with reason, mutatedBy and at.
        history ??= new List<JsonElement>();
        using JsonDocument entry = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            reason,
            mutatedBy,
            at = System.DateTime.UtcNow
        }));
        // The entry's own document is also disposed at scope end, so its root is cloned before it
        // is kept.
        history.Add(entry.RootElement.Clone());
        MutationHistoryJson = JsonSerializer.Serialize(history);
    }

    private static void ValidateGuid(Guid value, string name)
    {
        if (value == Guid.Empty)
        {
            throw new ArgumentException($"{name} must not be Guid.Empty", name);
        }
    }

    private static void ValidatePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Path is required", nameof(value));
        }
        if (value.Length > 256)
        {
            throw new ArgumentException("Path must not exceed 256 characters", nameof(value));
        }
    }

    private static void ValidateTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Title is required", nameof(value));
        }
        if (value.Length > 256)
        {
            throw new ArgumentException("Title must not exceed 256 characters", nameof(value));
        }
    }

    private static void ValidateNonEmpty(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} is required", name);
        }
    }

    /// <summary>
    /// The range is inclusive, so 1 and 10 pass while 0 and 11 throw.
    /// </summary>
    private static void ValidateImportance(int value)
    {
        if (value < 1 || value > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Importance must be in [1, 10]");
        }
    }

    private static void ValidateStep(int value)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Step number must be non-negative");
        }
    }

    /// <summary>
    /// Blank text is rejected before parsing. The ArgumentException for a non-array root is not a
    /// JsonException, so it passes through the catch unchanged, and only parse failures are
    /// rewrapped with the parser's message. Example: "{}" reports "must be a JSON array", while "["
    /// reports "must be well-formed JSON".
    /// </summary>
    private static void ValidateJsonArray(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} is required", name);
        }
        try
        {
            using JsonDocument d = JsonDocument.Parse(value);
            if (d.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new ArgumentException($"{name} must be a JSON array", name);
            }
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"{name} must be well-formed JSON: {ex.Message}", name);
        }
    }
}
