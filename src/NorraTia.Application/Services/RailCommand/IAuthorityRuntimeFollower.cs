using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.RailCommand.State;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// Folds not-yet-seen <c>ControlAuthority</c> events into the layout's live
/// <see cref="LayoutState"/>.
/// </summary>
public interface IAuthorityRuntimeFollower
{
    /// <summary>
    /// Returns the number of events applied to the state. Events that were already seen are
    /// skipped, so sending the same events twice should not apply them twice.
    /// </summary>
    Task<int> FollowAsync(
        IReadOnlyList<OperationsEvent> folded,
        LayoutState state,
        CancellationToken cancellationToken = default);
}
