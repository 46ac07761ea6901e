using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Simulation;

/// <summary>
/// Command to start an operating session (host only)
/// </summary>
public class StartSessionCommand : ICommand<StartSessionResult>
{
    public Guid SessionId { get; set; }
    /// <summary>
    /// An integer key, while SessionId is a Guid.
    /// </summary>
    public int EpisodeId { get; set; }
}

/// <summary>
/// Result of starting a session
/// </summary>
public class StartSessionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
