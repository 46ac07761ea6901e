/*
 * Two asynchronous handoff steps, each taking its own request type and returning a Result-wrapped
 * outcome.
 */
using NorraTia.Application.Common;

namespace NorraTia.Application.Interfaces;

public interface ITrafficHandoffService
{
    Task<Result<HandoffTakeoverResult>> TakeoverAsync(HandoffTakeoverRequest request, CancellationToken cancellationToken = default);
    Task<Result<HandoffHandbackResult>> HandbackAsync(HandoffHandbackRequest request, CancellationToken cancellationToken = default);
}
