/*
 * Tracks a named mesh session for an organization from creation until End marks it inactive, with
 * an optional JSON configuration string.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities.RailCommand;

public class MeshSession : BaseEntity
{
    public Guid OrganizationId { get; private set; }
    public string Name { get; private set; } = string.Empty;
    public bool IsActive { get; private set; } = true;
    public DateTime? EndedAt { get; private set; }
    public string? ConfigJson { get; private set; }

    private MeshSession() { }

    public static MeshSession Create(Guid organizationId, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Session name is required", nameof(name));

        return new MeshSession
        {
            OrganizationId = organizationId,
            Name = name,
            CreatedAt = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Each call overwrites EndedAt with the current time, so ending twice moves it later. EndedAt
    /// and UpdatedAt come from separate clock reads and can differ slightly.
    /// </summary>
    public void End()
    {
        IsActive = false;
        EndedAt = DateTime.UtcNow;
        UpdatedAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Replaces the configuration string as given, without parsing it.
    /// </summary>
    public void SetConfig(string configJson)
    {
        ConfigJson = configJson;
        UpdatedAt = DateTime.UtcNow;
    }
}
