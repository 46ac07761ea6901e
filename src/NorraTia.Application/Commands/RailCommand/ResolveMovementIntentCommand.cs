using NorraTia.Application.Services.MovementResolution;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Resolves the operator's intended movement from the block they are currently in, producing a
/// <see cref="MovementIntentResolutionResult"/>.
/// </summary>
/// <param name="OrganizationId">
/// Caller's organisation, passed explicitly rather than taken from an authenticated tenant context.
/// </param>
/// <param name="GroupId">The group containing the layout whose graph is resolved.</param>
/// <param name="BlockId">
/// The block the operator is currently in — the resolution's SOURCE. The intended destination is
/// not supplied.
/// </param>
/// <param name="OperatorHint">
/// Optional context the operator may carry into the request (see <see cref="OperatorIntentHint"/>).
/// </param>
public sealed record ResolveMovementIntentCommand(
    Guid OrganizationId,
    Guid GroupId,
    Guid BlockId,
    OperatorIntentHint OperatorHint) : ICommand<MovementIntentResolutionResult>;
