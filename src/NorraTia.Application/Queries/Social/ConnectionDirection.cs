namespace NorraTia.Application.Queries.Social;

/// <summary>
/// Direction of a social connection relative to the caller.
/// </summary>
public enum ConnectionDirection
{
    /// <summary>
    /// Outbound is 0 and so the default direction.
    /// </summary>
    Outbound,
    Inbound
}
