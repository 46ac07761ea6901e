using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Readiness gate for one circuit: loads await WaitUntilReadyAsync, which resolves true once
/// MarkReady supplies non-empty user and organization ids, or false after five seconds or on
/// cancellation.
/// </summary>
public sealed class UserContextReadyService : IUserContextReadyService
{
    private readonly ILogger<UserContextReadyService> _logger;

    // Timeout to avoid hanging forever if auth flow gets stuck
    private static readonly TimeSpan MaxWait = TimeSpan.FromSeconds(5);

    public bool IsReady { get; private set; }
    public Guid UserId { get; private set; } = Guid.Empty;
    public Guid OrganizationId { get; private set; } = Guid.Empty;

    private readonly object _lock = new();

    // One per circuit; recreated after Reset()
    private TaskCompletionSource<bool> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public UserContextReadyService(ILogger<UserContextReadyService> logger)
    {
        _logger = logger;
    }

    public Task<bool> WaitUntilReadyAsync(CancellationToken cancellationToken = default)
    {
        // Fast path skips creating the timeout and linked token sources once the context is known.
        if (IsReady)
        {
            return Task.FromResult(true);
        }

        return WaitInternalAsync(cancellationToken);
    }

    public void MarkReady(Guid userId, Guid organizationId)
    {
        // Either id being empty is rejected, so waiters stay blocked and then time out rather than
        // loading with no tenant.
        if (userId == Guid.Empty || organizationId == Guid.Empty)
        {
            _logger.LogWarning(
                "UserContextReadyService.MarkReady called with empty identifiers. UserId={UserId}, OrgId={OrgId}",
                userId,
                organizationId
            );

            // IMPORTANT: do not mark ready with empty tenant/user context.
            // This would unblock data loads with bad context and produce empty tables.
            return;
        }

        lock (_lock)
        {
            // If already ready and identical, no-op
            if (IsReady && UserId == userId && OrganizationId == organizationId)
            {
                return;
            }

            UserId = userId;
            OrganizationId = organizationId;
            IsReady = true;

            if (!_tcs.Task.IsCompleted)
            {
                // Waiters resume on the thread pool, not inside this lock, because the source was
                // created with RunContinuationsAsynchronously.
                _tcs.TrySetResult(true);
            }
        }

        // Logged outside the lock to keep the locked section short; the identical-context no-op
        // returns before this, so repeats log nothing.
        _logger.LogInformation(
            "User context marked ready. UserId={UserId}, OrgId={OrgId}",
            userId,
            organizationId
        );
    }

    public void Reset()
    {
        lock (_lock)
        {
            // If we were never ready, just ensure state is clean
            if (!IsReady && UserId == Guid.Empty && OrganizationId == Guid.Empty)
            {
                return;
            }

            IsReady = false;
            UserId = Guid.Empty;
            OrganizationId = Guid.Empty;

            // IMPORTANT:
            // A completed TaskCompletionSource cannot be "uncompleted".
            // For a new circuit, we must replace it with a fresh incomplete TCS.
            if (_tcs.Task.IsCompleted)
            {
                // Waiters already holding the old task keep its completed result; only later waits
                // see the new incomplete task.
                _tcs = new TaskCompletionSource<bool>(
                    TaskCreationOptions.RunContinuationsAsynchronously
                );
            }
        }

        _logger.LogInformation("User context reset for circuit.");
    }

    private async Task<bool> WaitInternalAsync(CancellationToken cancellationToken)
    {
        using var timeoutCts = new CancellationTokenSource(MaxWait);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeoutCts.Token
        );

        try
        {
            // Reads _tcs once without the lock, so a Reset racing this call may leave it awaiting
            // the replaced task.
            await _tcs.Task.WaitAsync(linkedCts.Token);
            // Returns the current flag rather than the task result, so a Reset after completion
            // yields false.
            return IsReady;
        }
        catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only the internal timeout logs an error; cancellation by the caller falls through to
            // the next handler silently.
            _logger.LogError(
                "Timed out waiting for user context readiness after {MaxWaitSeconds} seconds.",
                MaxWait.TotalSeconds
            );
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}
