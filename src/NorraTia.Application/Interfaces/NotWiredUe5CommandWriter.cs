using NorraTia.Application.Common.Behaviors;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Default IUe5CommandWriter. The command is fail-closed
/// mid-pipeline (not at the middleware layer) so the result type flows
/// naturally up through the CQRS pipeline.
/// </summary>
public sealed class NotWiredUe5CommandWriter<TRequest, TResponse> : IUe5CommandWriter<TRequest, TResponse>
{
    /// <summary>
    /// The same text is used for the blocked result and for the exception, so both report one
    /// cause.
    /// </summary>
    private const string Reason =
        "Physical routing not yet wired (ADR-0167 S3). Command blocked (fail-closed).";

    public Task<TResponse> RouteAsync(
        TRequest command,
        RequestHandlerDelegate<TResponse> next,
        CancellationToken cancellationToken)
    {
        // next is never called, so the command never reaches its handler.
        var blockedResult = RuntimeAuthorityResultFactory.TryCreateBlockedResult<TResponse>(Reason);
        // A null here means the factory cannot build a blocked result for this response type.
        if (blockedResult is not null)
        {
            return Task.FromResult(blockedResult);
        }

        // Response types with no blocked form fail loudly instead of passing through unblocked.
        throw new Ue5WriterNotWiredException(Reason);
    }
}

/// <summary>
/// Thrown when the result type cannot be constructed via
/// RuntimeAuthorityResultFactory while physical routing is not wired.
/// </summary>
public sealed class Ue5WriterNotWiredException : Exception
{
    public Ue5WriterNotWiredException(string message) : base(message) { }
}
