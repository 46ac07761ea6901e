using NorraTia.Application.Common;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Shared.Services;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Re-import: replaces the layout's current node/edge graph with a fresh import
/// of its stored JMRI panel XML (e.g. after a JMRI change), converting first as a validation
/// step so a failed conversion leaves the existing graph untouched.
/// </summary>
public class ImportJmriToGraphCommandHandler : ICommandHandler<ImportJmriToGraphCommand, ImportJmriToGraphResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ImportJmriToGraphCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ImportJmriToGraphResult> HandleAsync(
        ImportJmriToGraphCommand command, CancellationToken cancellationToken = default)
    {
        // Nodes and edges created by the converter carry this tenant id, matching the filter used
        // to retire the old graph.
        var tenantId = _tenantService.GetCurrentTenantId();

        // Run the format conversion validation first, so a malformed XML never mutates the DB.
        var jmriLayout = new JmriLayoutService().ImportFromXml(command.XmlContent);
        // Conversion happens before any query or change, so an exception here leaves the stored
        // graph as it was.
        var converter = new JmriToGraphConverter();
        var (nodes, edges, warnings) = converter.Convert(jmriLayout, command.LayoutId, tenantId);

        var existingNodes = await _context.LayoutGraphNodes
            .Where(n => n.LayoutId == command.LayoutId && n.OrganizationId == tenantId && n.DeletedAt == null)
            .ToListAsync(cancellationToken);
        // Old nodes and edges are soft-deleted, not removed, and all share one save with the new
        // rows, so the swap commits as a unit.
        foreach (var node in existingNodes) node.DeletedAt = DateTime.UtcNow;

        var existingEdges = await _context.LayoutGraphEdges
            .Where(e => e.LayoutId == command.LayoutId && e.OrganizationId == tenantId && e.DeletedAt == null)
            .ToListAsync(cancellationToken);
        foreach (var edge in existingEdges) edge.DeletedAt = DateTime.UtcNow;

        _context.LayoutGraphNodes.AddRange(nodes);
        _context.LayoutGraphEdges.AddRange(edges);
        await _context.SaveChangesAsync(cancellationToken);

        // Counts describe the new graph only, not how many old rows were retired.
        return new ImportJmriToGraphResult(nodes.Count, edges.Count, warnings);
    }
}
