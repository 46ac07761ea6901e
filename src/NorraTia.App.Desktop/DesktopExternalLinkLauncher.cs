using System.Diagnostics;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop <see cref="IExternalLinkLauncher"/>. Turns an in-app path into an
/// absolute URL on <see cref="BackendClient.BaseUrl"/> and opens it (or an
/// absolute http/https URL as given) in the system default browser.
/// </summary>
internal sealed class DesktopExternalLinkLauncher : IExternalLinkLauncher
{
    private readonly BackendClient _backend;

    public DesktopExternalLinkLauncher(BackendClient backend)
    {
        _backend = backend;
    }

    public Task OpenAppPathAsync(string urlOrAppPath)
    {
        // Null, empty or whitespace input opens nothing.
        if (string.IsNullOrWhiteSpace(urlOrAppPath))
        {
            return Task.CompletedTask;
        }

        var target = urlOrAppPath;
        // Only http and https, case-insensitive, go through unchanged; anything else is treated as
        // an app path.
        if (!urlOrAppPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !urlOrAppPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            var baseUrl = _backend.BaseUrl?.TrimEnd('/');
            // With no backend base URL, a relative path can't be resolved, so nothing is opened.
            if (string.IsNullOrEmpty(baseUrl))
            {
                return Task.CompletedTask;
            }

            target = baseUrl + (urlOrAppPath.StartsWith('/') ? urlOrAppPath : "/" + urlOrAppPath);
        }

        try
        {
            // UseShellExecute hands the URL to the OS so the default browser opens it.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch
        {
            // The browser couldn't be launched — a no-op, never a crash.
        }

        return Task.CompletedTask;
    }
}
