/*
 * Declares a per-layout simulation engine: register and unregister layouts, queue commands and
 * process them in a separate call, read state, emergency-stop a layout, and list active layouts.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.ValueObjects;

namespace NorraTia.Application.Interfaces;

public interface ISimulationEngine
{
    void RegisterLayout(Guid layoutId);

    void UnregisterLayout(Guid layoutId);

    LayoutSimulationState GetState(Guid layoutId);

    void EnqueueCommand(Guid layoutId, SimulationCommand command);

    void ProcessPendingCommands(Guid layoutId);

    void EmergencyStop(Guid layoutId);

    IReadOnlyCollection<Guid> GetActiveLayouts();
}
