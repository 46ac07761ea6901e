namespace NorraTia.App.Desktop.Hosting.Pairing;

/// <summary>A sidecar host that answered discovery, at the host and port to pair with.</summary>
public sealed record DiscoveredSidecar(string Host, int Port);
