using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Users;

/// <summary>
/// Result of checking connection status between two users
/// </summary>
public class CheckConnectionStatusResult
{
    /// <summary>
    /// Defaults to true, and the handler never sets it to false.
    /// </summary>
    public bool IsSuccess { get; set; } = true;
    public bool IsConnected { get; set; }
    public bool IsPending { get; set; }
}

/// <summary>
/// Query to check if two users are connected or have pending connection requests
/// </summary>
public class CheckConnectionStatusQuery : IQuery<CheckConnectionStatusResult>
{
    /// <summary>
    /// User checking the status
    /// </summary>
    public Guid FromUserId { get; set; }

    /// <summary>
    /// User to check connection with
    /// </summary>
    public Guid ToUserId { get; set; }
}

/// <summary>
/// Handler for CheckConnectionStatusQuery
/// </summary>
public class CheckConnectionStatusQueryHandler : IQueryHandler<CheckConnectionStatusQuery, CheckConnectionStatusResult>
{
    public CheckConnectionStatusQueryHandler()
    {
    }

    /// <summary>
    /// Every request gets the same result: success, not connected, not pending. The user ids are
    /// never read.
    /// </summary>
    public Task<CheckConnectionStatusResult> HandleAsync(CheckConnectionStatusQuery query, CancellationToken cancellationToken)
    {
        // Return default state (not connected, not pending)
        return Task.FromResult(new CheckConnectionStatusResult
        {
            IsSuccess = true,
            IsConnected = false,
            IsPending = false
        });
    }
}
