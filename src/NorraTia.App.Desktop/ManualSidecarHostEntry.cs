namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Holds the raw manual entry the operator typed — a <c>host:port</c> pair that may be
/// either an IP address (<c>192.168.1.10:5080</c>) or a machine hostname
/// (<c>desktop-host.local:5080</c>). Used when automatic discovery does not find the
/// sidecar and the operator types the value instead.
/// </summary>
public sealed class ManualSidecarHostEntry
{
    /// <summary>
    /// The default host:port pre-filled in the manual-entry UI on first open.
    /// This is the conventional dev sidecar host:port.
    /// </summary>
    public string HostPort { get; set; } = JoinSidecarConfig.DefaultSuggestion;

    /// <summary>
    /// <see langword="true"/> when <see cref="HostPort"/> parses to a valid
    /// <c>host:port</c> value (the <see cref="JoinSidecarConfig"/> parser is used as the validator).
    /// </summary>
    public bool IsValid => JoinSidecarConfig.TryParseHostPort(HostPort, out _);

    /// <summary>
    /// Tries to produce a <see cref="JoinSidecarConfig"/> from <see cref="HostPort"/>,
    /// using the <see cref="JoinSidecarConfig"/> parser. The caller passes the result's
    /// <see cref="JoinSidecarConfig.Host"/>/<see cref="JoinSidecarConfig.Port"/> on;
    /// this method writes nothing itself.
    /// </summary>
    /// <param name="config">The parsed config on success; <see cref="JoinSidecarConfig.None"/> on failure.</param>
    /// <returns><see langword="true"/> when <see cref="HostPort"/> parses to a valid <c>host:port</c>.</returns>
    public bool TryBuild(out JoinSidecarConfig config)
        => JoinSidecarConfig.TryParseHostPort(HostPort, out config);

    /// <summary>
    /// Replaces <see cref="HostPort"/> with a discovered value, so an operator can
    /// use manual entry without retyping a host:port that discovery just produced.
    /// Returns <see langword="false"/> without touching the entry on a blank value,
    /// so a null/empty discovery leaves whatever the operator already typed in place.
    /// </summary>
    /// <param name="discoveredHostPort">A discovered <c>host:port</c>, e.g. <c>lan-host-a.local:5080</c>.</param>
    /// <returns><see langword="true"/> when the value was applied; <see langword="false"/> when it was blank.</returns>
    public bool ApplyDiscoveredHost(string discoveredHostPort)
    {
        // Whitespace counts as blank, so what the operator already typed survives a null or empty
        // discovery result.
        if (string.IsNullOrWhiteSpace(discoveredHostPort)) return false;
        // The value is trimmed but not validated; IsValid or TryBuild decide later whether it
        // parses.
        HostPort = discoveredHostPort.Trim();
        return true;
    }
}
