/*
 * Reports whether an engine restart is possible and performs one asynchronously;
 * EngineRestartOutcome names its three possible results.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Restart control for the local engine process.</summary>
public interface IEngineControl
{
    bool CanRestart { get; }

    Task<EngineRestartResult> RestartAsync(CancellationToken cancellationToken = default);
}

public enum EngineRestartOutcome
{
    Restarted,
    NoEngine,
    Failed,
}
