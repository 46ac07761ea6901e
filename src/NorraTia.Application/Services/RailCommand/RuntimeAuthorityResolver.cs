using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Decides where a layout's commands may run, from its integration mode and a fresh sidecar
/// health sample: Live and Hybrid layouts drive the hardware while the sidecar is healthy and its
/// sample fresh (else Unavailable, fail closed); a missing layout or an air-gapped one is
/// Unavailable; every other mode runs on the simulator only.
/// </summary>
public sealed class RuntimeAuthorityResolver : IRuntimeAuthorityResolver
{
    /// <summary>Oldest sidecar health sample still trusted for physical authority.</summary>
    public static readonly TimeSpan HealthFreshnessBound = TimeSpan.FromSeconds(30);

    private readonly IApplicationDbContext _context;
    private readonly ISidecarHealth _sidecarHealth;
    private readonly TimeProvider _clock;

    public RuntimeAuthorityResolver(IApplicationDbContext context, ISidecarHealth sidecarHealth, TimeProvider clock)
    {
        _context = context;
        _sidecarHealth = sidecarHealth;
        _clock = clock;
    }

    public async Task<RuntimeAuthority> ResolveAsync(Guid? layoutId, CancellationToken cancellationToken = default)
    {
        if (layoutId is null || layoutId.Value == Guid.Empty)
            return RuntimeAuthority.Unavailable("No layout given.");

        var mode = await _context.Layouts.AsNoTracking()
            .Where(l => l.Id == layoutId.Value)
            .Select(l => (OperationsIntegrationMode?)l.IntegrationMode)
            .FirstOrDefaultAsync(cancellationToken);

        switch (mode)
        {
            case null:
                return RuntimeAuthority.Unavailable($"Layout {layoutId} not found.");
            case OperationsIntegrationMode.Live or OperationsIntegrationMode.Hybrid:
                var health = _sidecarHealth.GetCurrent();
                if (!health.IsHealthy)
                    return RuntimeAuthority.Unavailable("Sidecar command station or hardware is not ready.");
                if (_clock.GetUtcNow() - health.SampledAtUtc > HealthFreshnessBound)
                    return RuntimeAuthority.Unavailable("Sidecar health sample is stale.");
                return RuntimeAuthority.Physical($"{mode} layout with a healthy sidecar.");
            case OperationsIntegrationMode.AirGapped:
                return RuntimeAuthority.Unavailable("Air-gapped layout: no runtime authority.");
            default:
                return RuntimeAuthority.SimOnly($"{mode} layout runs on the simulator.");
        }
    }
}
