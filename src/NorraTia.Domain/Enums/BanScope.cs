namespace NorraTia.Domain.Enums;

/// <summary>
/// What a user ban covers.
/// </summary>
public enum BanScope
{
    None = 0,
    Feature = 1,
    Content = 2,
    Communication = 3,
    Marketplace = 4,
    Account = 5,
    Platform = 6,
    Network = 7
}
