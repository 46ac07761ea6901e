using NorraTia.Application.DTOs;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.NetworkConnections;

/// <summary>
/// Query to get a specific network connection by ID
/// </summary>
public class GetNetworkConnectionQuery : IQuery<GetNetworkConnectionResult>
{
    public Guid Id { get; set; }
}

/// <summary>
/// Result of GetNetworkConnectionQuery
/// </summary>
public class GetNetworkConnectionResult
{
    /// <summary>
    /// When Success is true the connection is expected in Connection; ErrorMessage carries the
    /// reason otherwise.
    /// </summary>
    public bool Success { get; set; }
    public LayoutNetworkConnectionDto? Connection { get; set; }
    public string? ErrorMessage { get; set; }
}
