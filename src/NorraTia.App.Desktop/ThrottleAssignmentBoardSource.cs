/*
 * Turns the throttle service's assignment board into the sidecar's virtual address bindings: one
 * binding per assignment row, in board order, or null when the service returns no board.
 */
using NorraTia.App.Services;
using NorraTia.Application.Interfaces;
using SidecarVirtualAddressBinding = NorraTia.Application.Interfaces.VirtualAddressBinding;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Supplies the operator&apos;s current throttle assignment board as virtual address bindings
/// for the sidecar. Returns <c>null</c> while no board is available.
/// </summary>
internal sealed class ThrottleAssignmentBoardSource : ISidecarAssignmentBoardSource
{
    private readonly IThrottleService _throttle;

    public ThrottleAssignmentBoardSource(IThrottleService throttle)
    {
        _throttle = throttle;
    }

    public async Task<IReadOnlyList<SidecarVirtualAddressBinding>?> GetBindingsAsync(
        CancellationToken cancellationToken = default)
    {
        ThrottleAssignmentBoardView board = await _throttle
            .GetBoardAsync(cancellationToken)
            .ConfigureAwait(false);

        if (board == null) return null;

        var bindings = new List<SidecarVirtualAddressBinding>(board.Assignments.Count);
        foreach (ThrottleAssignmentView row in board.Assignments)
        {
            // A row without a train is sent with Guid.Empty as its train id rather than skipped,
            // so every assignment still yields a binding. Consist, name and lead address pass
            // through unchanged.
            bindings.Add(new SidecarVirtualAddressBinding(
                row.VirtualAddress,
                row.TrainId ?? Guid.Empty,
                row.ConsistId,
                row.TrainName,
                row.LeadDccAddress));
        }
        return bindings;
    }
}
