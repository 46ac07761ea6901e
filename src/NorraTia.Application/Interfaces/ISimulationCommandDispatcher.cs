using System;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.Hardware;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Fires the little UE5 actors (turnout meshes, slip-switch meshes) when their
/// data-model state changes. Keeps the manual-throw simulate panel route point and
/// the scheduled-run path route point off UE5 entirely — neither knows or cares about
/// a VAT, a JSON command channel, or a bound Actor. Port of JMRI's
/// TurnoutOperationManager handshake; see [CLAUDE.md memory: JMRI turnout operation simulation model].
/// </summary>
public interface ISimulationCommandDispatcher
{
    /// <summary>
    /// Requests a regular turnout to change position. May defer (turnout is in a
    /// commanded or provisional physical state) or stay safely throwing until UE5
    /// confirms via ack — a SimulationTurnout never reaches Normal/Reverse without a
    /// UE5 ack, mirroring MotorTurnoutOperation.completeOperation().
    /// </summary>
    void ThrowTurnout(Guid layoutId, string turnoutId, SimulationTurnoutState position);

    /// <summary>
    /// Requests a slip switch internal-route change. Slip switches are atomic — all
    /// four route physical states must be Closed before trains can use it. No
    /// per-route repeat-throw state in JMRI, so no deferral queue; busy is fail-fast.
    /// </summary>
    void ThrowSlip(Guid layoutId, string slipId, string requiredInternalRoute);
}
