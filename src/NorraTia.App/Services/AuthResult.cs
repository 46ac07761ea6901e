namespace NorraTia.App.Services;

/// <summary>
/// The credential seam's answer. Modelled as a value rather than an exception because every
/// caller that matters — the onboarding wizard — already has to branch on the outcome.
/// </summary>
public sealed record AuthResult(bool Success, bool MfaRequired, string? Error)
{
  /// <summary>The password grant issued a session.</summary>
  public static AuthResult Ok() => new(true, false, null);

  /// <summary>
  /// The account sits behind multi-factor authentication, which this port has no solver
  /// for — see <see cref="SupabaseCredentialProvider"/>. Named as a first-class outcome
  /// rather than folded into <see cref="Fail"/> so the UI can say what actually happened
  /// instead of reporting a wrong password for a correct one.
  /// </summary>
  public static AuthResult Mfa() =>
      new(false, true, "Multi-factor authentication is required — not yet supported in the desktop app.");

  /// <summary>An ordinary failure, carrying whatever the backend reported.</summary>
  public static AuthResult Fail(string error) => new(false, false, error);
}
