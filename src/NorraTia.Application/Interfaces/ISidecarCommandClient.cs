/*
 * Declares async commands to a sidecar, each answered with an ack: a throttle step and direction
 * or a function on/off for a virtual address, a global emergency stop, and a turnout position set
 * by node id.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface ISidecarCommandClient
{
    Task<Ue5CommandAck> SendThrottleAsync(int virtualAddress, int speedStep, bool forward, CancellationToken cancellationToken = default);
    Task<Ue5CommandAck> SendFunctionAsync(int virtualAddress, int function, bool on, CancellationToken cancellationToken = default);
    Task<Ue5CommandAck> SendEmergencyStopAllAsync(CancellationToken cancellationToken = default);
    Task<Ue5TurnoutAck> SendTurnoutAsync(System.Guid nodeGuid, string position, CancellationToken cancellationToken = default);
}
