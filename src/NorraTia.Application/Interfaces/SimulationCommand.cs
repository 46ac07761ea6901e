namespace NorraTia.Application.Interfaces;

/// <summary>
/// Base class for commands executed by the simulation engine.
/// </summary>
public abstract class SimulationCommand
{
    /// <summary>
    /// Set once at construction, so each command instance gets its own identifier.
    /// </summary>
    public Guid CommandId { get; } = Guid.NewGuid();
    /// <summary>
    /// UTC so creation times from different servers compare directly.
    /// </summary>
    public DateTime CreatedAt { get; } = DateTime.UtcNow;
}
