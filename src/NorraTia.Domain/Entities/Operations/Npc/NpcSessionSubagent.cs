/*
 * Defines a session-scoped subagent for an NPC persona: the system instructions, directive and
 * return condition it runs under, the tools it may use as a JSON array, a turn limit and a handler
 * type. Create checks every required field, defaults tools to "[]" and the turn limit to 10, and
 * starts an empty mutation history. Mutate applies any subset of those fields, validating each one
 * as it goes, and every successful call records a history entry. Retire stamps the deletion
 * fields. The history and validation helpers follow the same rules as in the memory and skill
 * entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.Operations.Npc;

/// <summary>
/// Session-tier subagent persona. Carries the metadata:
/// system instructions + directive + return condition + available tools
/// list + max turns + handler type. See <see cref="NpcSubagentHandlerType"/>.
/// </summary>
public class NpcSessionSubagent : BaseEntity, ITenantEntity
{
    public Guid OrganizationId { get; set; }
    public Guid OpsSessionId { get; private set; }
    public Guid NpcPersonaId { get; private set; }

    public string Path { get; private set; } = string.Empty;
    public string Name { get; private set; } = string.Empty;
    public string Description { get; private set; } = string.Empty;
    public NpcStoreSource Source { get; private set; } = NpcStoreSource.Orchestrator;
    public int Importance { get; private set; } = 5;

    /// <summary>
    /// Stored as given, because neither Create nor Mutate checks it.
    /// </summary>
    public NpcSubagentHandlerType HandlerType { get; private set; }
    /// <summary>
    /// Allowed range is 1 to 100 inclusive, enforced by ValidateMaxTurns in both Create and Mutate.
    /// </summary>
    public int MaxTurns { get; private set; } = 10;
    /// <summary>
    /// Must be JSON array text, but its elements are not inspected, so an array of any element type
    /// passes.
    /// </summary>
    public string AvailableToolsJson { get; private set; } = "[]";

    public string SystemInstructions { get; private set; } = string.Empty;
    public string Directive { get; private set; } = string.Empty;
    public string ReturnCondition { get; private set; } = string.Empty;

    public string MutationHistoryJson { get; private set; } = "[]";
    /// <summary>
    /// Only Create sets this; Mutate has no parameter for it.
    /// </summary>
    public bool IsBuiltin { get; private set; }

    private NpcSessionSubagent() { } // EF Core

    /// <summary>
    /// Path is capped at 256 characters and name at 128, measured before trimming. Description,
    /// instructions, directive and return condition must be non-blank but have no cap. Example: a
    /// null availableToolsJson stores "[]", while "{}" throws because its root is an object.
    /// </summary>
    public static NpcSessionSubagent Create(
        Guid organizationId,
        Guid opsSessionId,
        Guid npcPersonaId,
        string path,
        string name,
        string description,
        NpcStoreSource source,
        NpcSubagentHandlerType handlerType,
        string systemInstructions,
        string directive,
        string returnCondition,
        string? availableToolsJson = null,
        int maxTurns = 10,
        int importance = 5,
        bool isBuiltin = false,
        string? createdBy = null)
    {
        ValidateGuid(organizationId, nameof(organizationId));
        ValidateGuid(opsSessionId, nameof(opsSessionId));
        ValidateGuid(npcPersonaId, nameof(npcPersonaId));
        ValidatePath(path);
        ValidateName(name);
        ValidateNonEmpty(description, nameof(description));
        ValidateNonEmpty(systemInstructions, nameof(systemInstructions));
        ValidateNonEmpty(directive, nameof(directive));
        ValidateNonEmpty(returnCondition, nameof(returnCondition));
        ValidateImportance(importance);
        ValidateMaxTurns(maxTurns);
        string tools = availableToolsJson ?? "[]";
        ValidateJsonArray(tools, nameof(availableToolsJson));

        return new NpcSessionSubagent
        {
            OrganizationId = organizationId,
            OpsSessionId = opsSessionId,
            NpcPersonaId = npcPersonaId,
            Path = path.Trim(),
            Name = name.Trim(),
            Description = description.Trim(),
            Source = source,
            Importance = importance,
            HandlerType = handlerType,
            MaxTurns = maxTurns,
            AvailableToolsJson = tools.Trim(),
            SystemInstructions = systemInstructions.Trim(),
            Directive = directive.Trim(),
            ReturnCondition = returnCondition.Trim(),
            IsBuiltin = isBuiltin,
            MutationHistoryJson = "[]",
            CreatedAt = System.DateTime.UtcNow,
            CreatedBy = createdBy
        };
    }

    /// <summary>
    /// Each optional argument left null keeps its field, and each supplied one is validated and
    /// assigned in turn, so a caller can change only the directive without resending the rest.
    /// Reason and author are required even when nothing else changes.
    /// </summary>
    public void Mutate(
        string reason,
        string mutatedBy,
        string? newDescription = null,
        string? newDirective = null,
        string? newSystemInstructions = null,
        string? newReturnCondition = null,
        string? newAvailableToolsJson = null,
        NpcSubagentHandlerType? newHandlerType = null,
        int? newMaxTurns = null,
        int? newImportance = null)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            throw new ArgumentException("Mutation reason is required", nameof(reason));
        }
        if (string.IsNullOrWhiteSpace(mutatedBy))
        {
            throw new ArgumentException("MutatedBy is required", nameof(mutatedBy));
        }

        // A non-null blank string throws, so an empty string cannot be used to clear a text field.
        if (newDescription is not null) { ValidateNonEmpty(newDescription, nameof(newDescription)); Description = newDescription.Trim(); }
        if (newDirective is not null) { ValidateNonEmpty(newDirective, nameof(newDirective)); Directive = newDirective.Trim(); }
        if (newSystemInstructions is not null) { ValidateNonEmpty(newSystemInstructions, nameof(newSystemInstructions)); SystemInstructions = newSystemInstructions.Trim(); }
        if (newReturnCondition is not null) { ValidateNonEmpty(newReturnCondition, nameof(newReturnCondition)); ReturnCondition = newReturnCondition.Trim(); }
        if (newAvailableToolsJson is not null) { ValidateJsonArray(newAvailableToolsJson, nameof(newAvailableToolsJson)); AvailableToolsJson = newAvailableToolsJson.Trim(); }
        // The handler type is the only field here assigned without a check.
        if (newHandlerType.HasValue) { HandlerType = newHandlerType.Value; }
        if (newMaxTurns.HasValue) { ValidateMaxTurns(newMaxTurns.Value); MaxTurns = newMaxTurns.Value; }
        if (newImportance.HasValue) { ValidateImportance(newImportance.Value); Importance = newImportance.Value; }

        AppendMutationHistory(reason.Trim(), mutatedBy.Trim());
        UpdatedAt = System.DateTime.UtcNow;
        UpdatedBy = mutatedBy.Trim();
    }

    /// <summary>
    /// Only DeletedAt and DeletedBy are set. The fields and history stay as they are, and the
    /// retirement adds no history entry.
    /// </summary>
    public void Retire(string? deletedBy = null)
    {
        DeletedAt = System.DateTime.UtcNow;
        DeletedBy = deletedBy;
    }

    /// <summary>
    /// Rebuilds the history on each call. Corrupt or non-array stored text is discarded without
    /// error and replaced by a list holding only the new entry. Example: a one-entry array becomes
    /// a two-entry array.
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

    private static void ValidateNonEmpty(string? value, string name)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{name} is required", name);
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
    /// Example: 1 and 100 pass, while 0 and 101 throw ArgumentOutOfRangeException.
    /// </summary>
    private static void ValidateMaxTurns(int value)
    {
        if (value < 1 || value > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(value), "MaxTurns must be in [1, 100]");
        }
    }

    /// <summary>
    /// Only parse errors are caught and rewrapped. The non-array ArgumentException passes through
    /// the catch because it is not a JsonException.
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
