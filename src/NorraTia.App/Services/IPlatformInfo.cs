namespace NorraTia.App.Services;

/// <summary>
/// Read-only surface for platform detection.
/// </summary>
public interface IPlatformInfo
{
    bool IsMacOS { get; }

    bool IsWindows { get; }

    bool IsLinux { get; }

    bool IsMobile { get; }

    /// <summary>
    /// Desktop or mobile, as opposed to the OS flags above.
    /// </summary>
    bool IsDesktop { get; }
}
