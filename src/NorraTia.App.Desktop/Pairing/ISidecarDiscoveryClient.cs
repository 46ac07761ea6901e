namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>
/// Discovers reachable sidecar hosts and returns whatever answered.
/// </summary>
public interface ISidecarDiscoveryClient
{
    /// <summary>
    /// Returns only hosts that answered, so an empty list means none replied.
    /// </summary>
    Task<IReadOnlyList<DiscoveredSidecar>> DiscoverAsync(CancellationToken cancellationToken = default);
}
