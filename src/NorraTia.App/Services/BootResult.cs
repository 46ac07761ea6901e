namespace NorraTia.App.Services;

/// <summary>
/// What desktop boot achieved: whether a saved session was restored, whether the engine was
/// launched, whether the sidecar is healthy, and — in join mode — the connection target used.
/// </summary>
public sealed record BootResult(
    bool AuthRestored,
    bool EngineLaunched,
    bool SidecarHealthy,
    bool JoinMode = false,
    string? ConnectionTarget = null)
{
  /// <summary>A join whose target could not be reached; the target is labelled as such.</summary>
  public static BootResult JoinUnreachable(bool authRestored, string target) =>
      new(authRestored, false, false, true, target + " (unreachable)");

  /// <summary>Nothing restored, launched or reached.</summary>
  public static readonly BootResult Offline = new(false, false, false, false, null);
}
