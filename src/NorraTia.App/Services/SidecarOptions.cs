namespace NorraTia.App.Services;

/// <summary>
/// Configuration for the desktop app's client of the localhost sidecar.
/// </summary>
public sealed class SidecarOptions
{
    /// <summary>
    /// This port is used only to build the default BaseAddress; changing the address leaves this
    /// value as it is.
    /// </summary>
    public const int DefaultPort = 5080;

    public string BaseAddress { get; set; } = $"http://127.0.0.1:{DefaultPort}/";

    /// <summary>
    /// Fractional values are allowed, so 0.5 means half a second.
    /// </summary>
    public double TimeoutSeconds { get; set; } = 2;
}
