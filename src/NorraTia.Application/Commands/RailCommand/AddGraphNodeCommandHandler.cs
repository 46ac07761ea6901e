/*
 * Creates one layout graph node for the current tenant at the given world position. Optional track
 * class, frog number and config JSON are set only when supplied. The node is saved and its id
 * returned.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class AddGraphNodeCommand : ICommand<Guid>
{
    public Guid LayoutId { get; set; }
    public required string Name { get; set; }
    public GraphNodeType NodeType { get; set; }
    public double WorldX { get; set; }
    public double WorldY { get; set; }
    public double WorldZ { get; set; }
    public string? TrackClass { get; set; }
    public decimal? FrogNumber { get; set; }
    public string? ConfigJson { get; set; }
}

public class AddGraphNodeCommandHandler : ICommandHandler<AddGraphNodeCommand, Guid>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public AddGraphNodeCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Guid> HandleAsync(AddGraphNodeCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        // Local X and Y are always passed as zero here; only the world coordinates come from the
        // command.
        var node = LayoutGraphNode.Create(
            command.LayoutId,
            tenantId,
            command.Name,
            command.NodeType,
            0, 0, // LocalX/Y
            command.WorldX,
            command.WorldY,
            command.WorldZ);

        // Each optional setter runs only for a non-null value, so omitted fields keep whatever the
        // entity sets in Create.
        if (command.TrackClass is not null)
            node.SetTrackClass(command.TrackClass);
        if (command.FrogNumber.HasValue)
            node.SetFrogNumber(command.FrogNumber.Value);
        if (command.ConfigJson is not null)
            node.SetConfig(command.ConfigJson);

        _context.LayoutGraphNodes.Add(node);
        await _context.SaveChangesAsync(cancellationToken);

        return node.Id;
    }
}
