/*
 * Declares how NPC personas are built for an organization, either singly by role or as a batch
 * covering required roles, with separate era-aware generators for names, backstories and
 * personalities.
 */
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Common;

/// <summary>
/// Creates NPC personas with generated names, backstories, personalities and shift hours.
/// </summary>
public interface INpcAgentFactory
{
    Task<NpcPersona> CreateNpcAsync(Guid organizationId, NpcRole role, RailroadEra era, CancellationToken cancellationToken = default);
    Task<List<NpcPersona>> CreateNpcBatchAsync(Guid organizationId, RailroadEra era, IEnumerable<NpcRole> requiredRoles, CancellationToken cancellationToken = default);
    string GenerateName(RailroadEra era);
    string GenerateBackstory(NpcRole role, RailroadEra era, int yearsExperience);
    NpcPersonality GeneratePersonality();
}
