/*
 * Loads an active signaling system and its aspects and progression rules by code, builds it
 * through LoadedSignalingSystem.FromEntities and caches it case-insensitively. Each load opens its
 * own scope for a fresh IApplicationDbContext. Entries stay until Invalidate removes them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using System.Collections.Concurrent;

namespace NorraTia.Application.Services.Signaling;

/// <summary>
/// Default <see cref="ISignalingSystemProvider"/>. Caches loaded
/// systems keyed on Code. Invalidation is explicit to avoid surprise DB
/// round-trips when nobody's editing.
/// </summary>
public sealed class SignalingSystemProvider : ISignalingSystemProvider
{
    private readonly IServiceScopeFactory _scopeFactory;
    /// <summary>
    /// Null results are cached too, so an unknown or inactive code keeps returning null until
    /// invalidated.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedSignalingSystem> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    public SignalingSystemProvider(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
    }

    public LoadedSignalingSystem? Load(string systemCode)
    {
        if (string.IsNullOrWhiteSpace(systemCode)) return null;
        // When first requests overlap, GetOrAdd may run LoadFromDb more than once, but only one
        // result is stored.
        return _cache.GetOrAdd(systemCode, LoadFromDb);
    }

    public void Invalidate(string systemCode)
    {
        if (string.IsNullOrWhiteSpace(systemCode)) return;
        _cache.TryRemove(systemCode, out _);
    }

    /// <summary>
    /// The query is untracked and split per included collection; the scope and its context are
    /// disposed on return.
    /// </summary>
    private LoadedSignalingSystem? LoadFromDb(string systemCode)
    {
        using var scope = _scopeFactory.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IApplicationDbContext>();
        var system = db.SignalingSystems
            .Include(s => s.Aspects)
            .Include(s => s.ProgressionRules)
            .AsNoTracking()
            .AsSplitQuery()
            .FirstOrDefault(s => s.Code == systemCode && s.IsActive);
        return system is null ? null : LoadedSignalingSystem.FromEntities(system);
    }
}
