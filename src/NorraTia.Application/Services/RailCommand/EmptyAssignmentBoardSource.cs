using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The assignment board while no sidecar or scene is wired: no bindings.
/// </summary>
public sealed class EmptyAssignmentBoardSource : ISidecarAssignmentBoardSource
{
    public Task<IReadOnlyList<VirtualAddressBinding>> GetBindingsAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<IReadOnlyList<VirtualAddressBinding>>(Array.Empty<VirtualAddressBinding>());
}
