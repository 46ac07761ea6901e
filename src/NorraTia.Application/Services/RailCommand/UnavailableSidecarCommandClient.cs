using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Services.RailCommand;

/// <summary>
/// The fail-closed command seam (now carrying <see cref="ISidecarCommandClient"/>): every
/// command <b>blocks</b> with the reason
/// <c>ue5_sidecar_unavailable</c> until a real <c>Ue5SidecarCommandClient</c> (NIT-CQ-1.2
/// stepping authority, rev4) is DI-swapped in. Writer <see cref="IUe5CommandWriter{TCommand,TResult}"/>
/// semantics are deliberately the same shape as <see cref="Sidecar.UnavailableUe5CommandLayer"/>.
/// </summary>
public sealed class UnavailableSidecarCommandClient : ISidecarCommandClient
{
    private const string Reason = "ue5_sidecar_unavailable";

    /// <summary>
    /// Every command returns a not-accepted ack with the same fixed reason, so each writer blocks
    /// instead of reporting success.
    /// </summary>
    public Task<Ue5CommandAck> SendThrottleAsync(int virtualAddress, int speedStep, bool forward, CancellationToken cancellationToken = default) =>
        Task.FromResult(Ue5CommandAck.NotAccepted(Reason));

    public Task<Ue5CommandAck> SendFunctionAsync(int virtualAddress, int function, bool on, CancellationToken cancellationToken = default) =>
        Task.FromResult(Ue5CommandAck.NotAccepted(Reason));

    public Task<Ue5CommandAck> SendEmergencyStopAllAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Ue5CommandAck.NotAccepted(Reason));

    public Task<Ue5TurnoutAck> SendTurnoutAsync(Guid nodeGuid, string position, CancellationToken cancellationToken = default) =>
        Task.FromResult(Ue5TurnoutAck.NotAccepted(Reason));
}
