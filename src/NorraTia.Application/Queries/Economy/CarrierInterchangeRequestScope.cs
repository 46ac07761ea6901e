namespace NorraTia.Application.Queries.Economy;

/// <summary>
/// Side of a carrier interchange request the caller is querying from.
/// </summary>
public enum CarrierInterchangeRequestScope
{
    /// <summary>
    /// Values start at 1, so an unset field holds 0, which matches neither scope.
    /// </summary>
    AsOwner = 1,
    AsRequester = 2
}
