using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Opens absolute http(s) URLs or web-app paths in the shell browser.</summary>
public interface IExternalLinkLauncher
{
    /// <param name="urlOrAppPath">Absolute https URL, or app path (e.g. /download.html).</param>
    Task OpenAppPathAsync(string urlOrAppPath);
}
