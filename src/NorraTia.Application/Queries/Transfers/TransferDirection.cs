namespace NorraTia.Application.Queries.Transfers;

/// <summary>
/// Direction filter for transfer queries.
/// </summary>
public enum TransferDirection
{
    /// <summary>
    /// All is 0 and so the default, meaning no direction filter.
    /// </summary>
    All,
    Incoming,
    Outgoing
}
