namespace NorraTia.Application.Services;

/// <summary>
/// How often a page is expected to change.
/// </summary>
public enum ChangeFrequency
{
    /// <summary>
    /// Always is 0 and so the default.
    /// </summary>
    Always,
    Hourly,
    Daily,
    Weekly,
    Monthly,
    Yearly,
    Never
}
