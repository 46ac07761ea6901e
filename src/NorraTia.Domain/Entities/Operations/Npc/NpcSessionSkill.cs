/*
 * Keeps one NPC's session-scoped procedural skill: a path and name, a free-text description, an
 * importance from 1 to 10 and an effectiveness score from 0 to 1. Create validates and trims every
 * input and starts with an empty mutation history and no Code. Mutate changes any mix of
 * description, effectiveness and importance, and every successful call logs a reason and author to
 * MutationHistoryJson. Promote marks the skill with a one-time baseline timestamp, and Delete
 * stamps only the deletion fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// Session-tier NPC skill. The NPC records a procedural technique and can
/// refine its effectiveness over time; a skill can be promoted to baseline.
/// </summary>
public class NpcSessionSkill : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    public Guid NpcPersonaId { get; private set; }

    public string Path { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;

    /// <summary>0..1 effectiveness prior. Starts at 0.5.</summary>
    public float Effectiveness { get; private set; } = 0.5f;
    public NpcStoreSource Source { get; private set; } = NpcStoreSource.Orchestrator;
    public int Importance { get; private set; } = 5;
    /// <summary>
    /// Create sets this to null, and no method in this class assigns it afterwards.
    /// </summary>
    public string? Code { get; private set; }
    public string MutationHistoryJson { get; private set; } = "[]";
    /// <summary>
    /// Null until Promote first runs; later calls leave it unchanged.
    /// </summary>
    public DateTime? PromotedToBaselineAt { get; private set; }

    private NpcSessionSkill() { } // EF Core

    /// <summary>
    /// Name is capped at 128 characters and path at 256, both measured before trimming. Description
    /// must be non-blank but has no length cap, and Source is stored as given.
    /// </summary>
    public static NpcSessionSkill Create(
        Guid organizationId,
        Guid opsSessionId,
        Guid npcPersonaId,
        string path,
        string name,
        string description,
        NpcStoreSource source,
        int importance = 5,
        float effectiveness = 0.5f,
        string? createdBy = null)
    {
        ValidateGuid(organizationId, nameof(organizationId));
        ValidateGuid(opsSessionId, nameof(opsSessionId));
        ValidateGuid(npcPersonaId, nameof(npcPersonaId));
        ValidatePath(path);
        ValidateName(name);
        ValidateDescription(description);
        ValidateImportance(importance);
        ValidateEffectiveness(effectiveness);

        return new NpcSessionSkill
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            NpcPersonaId = npcPersonaId,
            Path = path.Trim(),
            Name = name.Trim(),
            Description = description.Trim(),
            Code = null,
            Source = source,
            Importance = importance,
            Effectiveness = effectiveness,
            MutationHistoryJson = "[]",
            CreatedAt = System.DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Mutate the skill (description / effectiveness / importance). Appends
    /// to mutation history.
    /// </summary>
    public void Mutate(
        string reason,
        string mutatedBy,
        string? newDescription = null,
        float? newEffectiveness = null,
        int? newImportance = null)
    {
        // Unlike the memory note's UpdateContent, a reason is required here and has no default
        // label. A call with every optional argument null still appends a history entry and stamps
        // UpdatedAt.
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("Mutation reason is required", nameof(reason));
        }
        if (string.IsNullOrWhiteSpace(mutatedBy))
        {
            throw new ArgumentException("MutatedBy is required", nameof(mutatedBy));
        }

        // A non-null but blank description throws rather than being read as no change.
        if (newDescription is not null)
        {
            ValidateDescription(newDescription);
            Description = newDescription.Trim();
        }
        if (newEffectiveness.HasValue)
        {
            ValidateEffectiveness(newEffectiveness.Value);
            Effectiveness = newEffectiveness.Value;
        }
        if (newImportance.HasValue)
        {
            ValidateImportance(newImportance.Value);
            Importance = newImportance.Value;
        }
        AppendMutationHistory(reason.Trim(), mutatedBy.Trim());
        UpdatedAt = System.DateTime.UtcNow;
        UpdatedBy = mutatedBy.Trim();
    }

    /// <summary>
    /// A repeat call returns before touching UpdatedAt, so the first promotion time is kept.
    /// Promotion writes no history entry.
    /// </summary>
    public void Promote()
    {
        if (PromotedToBaselineAt.HasValue)
        {
            return; // idempotent
        }
        PromotedToBaselineAt = System.DateTime.UtcNow;
        UpdatedAt = System.DateTime.UtcNow;
    }

    public void Delete(string? deletedBy = null)
    {
        DeletedAt = System.DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Uses the same read-clone-append-serialize cycle as NpcSessionMemory. Malformed or non-array
    /// history is replaced without error, and elements are cloned because their source documents
    /// are disposed.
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
        }

        history ??= new List<JsonElement>();
        using JsonDocument entry = JsonDocument.Parse(JsonSerializer.Serialize(new
        {
            reason,
            mutatedBy,
            at = System.DateTime.UtcNow
        }));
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

    private static void ValidateName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Name is required", nameof(value));
        }
        if (value.Length > 128)
        {
            throw new ArgumentException("Name must not exceed 128 characters", nameof(value));
        }
    }

    private static void ValidateDescription(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Description is required", nameof(value));
        }
    }

    private static void ValidateImportance(int value)
    {
        if (value < 1 || value > 10)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Importance must be in [1, 10]");
        }
    }

    /// <summary>
    /// Both bounds are accepted, so 0 and 1 pass. Example: 1.2f or -0.1f throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateEffectiveness(float value)
    {
        if (value < 0f || value > 1f)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "Effectiveness must be in [0, 1]");
        }
    }
}
