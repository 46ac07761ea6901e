using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Re-imports a layout's JMRI panel XML: re-converts it into a fresh node/edge
/// graph, replacing whatever the layout currently has. The XML comes from the
/// caller — the wizard's same-session just-imported XML or the user's just-selected new
/// file — never from a server-side file path, so this handler needs no jmri_config.
/// </summary>
public class ImportJmriToGraphCommand : ICommand<ImportJmriToGraphResult>
{
    /// <summary>
    /// Not checked here against the tenant; the handler scopes it through the current organization
    /// id.
    /// </summary>
    public Guid LayoutId { get; set; }
    /// <summary>
    /// The whole panel XML as text; an unparseable file fails before the database is touched.
    /// </summary>
    public required string XmlContent { get; set; }
}

public record ImportJmriToGraphResult(
    int NodeCount,
    int EdgeCount,
    List<string> Warnings);
