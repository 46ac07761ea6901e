using System.Diagnostics;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Engine;

/// <summary>
/// Launches and restarts the local engine as a child process: <c>Engine:FileName</c> with
/// <c>Engine:Arguments</c> from appsettings.json. The child ends with the desktop.
/// </summary>
public sealed class ProcessEngineControl : IEngineControl, IDisposable
{
    /// <summary>How long a restarted engine must keep running to count as restarted.</summary>
    private static readonly TimeSpan StartupGrace = TimeSpan.FromSeconds(2);
    private readonly string? _fileName;
    private readonly string? _arguments;
    private Process? _process;

    public ProcessEngineControl(string? fileName, string? arguments)
    {
        _fileName = fileName;
        _arguments = arguments;
    }

    /// <summary>An engine can be (re)started only when a path is configured.</summary>
    public bool CanRestart => !string.IsNullOrWhiteSpace(_fileName);

    /// <summary>Starts the engine; false when none is configured.</summary>
    public bool Launch()
    {
        if (!CanRestart) return false;
        _process = Process.Start(new ProcessStartInfo(_fileName!, _arguments ?? string.Empty)
        {
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        });
        return _process is not null;
    }

    public async Task<EngineRestartResult> RestartAsync(CancellationToken cancellationToken = default)
    {
        if (!CanRestart) return EngineRestartResult.NoEngine();
        try
        {
            await StopAsync(cancellationToken);
            if (!Launch()) return EngineRestartResult.Failed();
            // An engine that exits at once (its address already in use, say) did not restart.
            await Task.WhenAny(_process!.WaitForExitAsync(cancellationToken), Task.Delay(StartupGrace, cancellationToken));
            return _process.HasExited
                ? EngineRestartResult.Failed($"The engine exited at once (exit code {_process.ExitCode}).")
                : EngineRestartResult.Restarted();
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return EngineRestartResult.Failed(ex.Message);
        }
    }

    private async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_process is not { HasExited: false } running) return;
        running.Kill(entireProcessTree: true);
        await running.WaitForExitAsync(cancellationToken);
    }

    public void Dispose()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        _process?.Dispose();
    }
}
