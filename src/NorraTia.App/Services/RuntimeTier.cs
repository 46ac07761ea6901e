namespace NorraTia.App.Services;

/// <summary>Where the workstation is running relative to a server.</summary>
public enum RuntimeTier
{
    /// <summary>
    /// First member, so it is the default value of an unset field.
    /// </summary>
    Unknown,
    DesktopStandalone,
    StandaloneOffline,
    Cloud,
}
