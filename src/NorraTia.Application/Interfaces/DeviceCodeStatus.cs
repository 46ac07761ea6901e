namespace NorraTia.Application.Interfaces;

/// <summary>
/// Status of a device authorization code.
/// </summary>
public enum DeviceCodeStatus
{
    /// <summary>Code generated, awaiting authorization.</summary>
    Pending,

    /// <summary>Code authorized, CLI can poll for tokens.</summary>
    Authorized,

    /// <summary>Code denied by user.</summary>
    Denied,

    /// <summary>Code expired without authorization.</summary>
    Expired
}
