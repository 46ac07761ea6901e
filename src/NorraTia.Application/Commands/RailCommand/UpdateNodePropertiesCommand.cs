using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateNodePropertiesCommand : ICommand<bool>
{
    public Guid NodeId { get; set; }
    public string? Name { get; set; }
    public double? Rotation { get; set; }
    public string? TrackClass { get; set; }
    public decimal? FrogNumber { get; set; }
    public string? ManufacturerPartCode { get; set; }
    public string? ConfigJson { get; set; }
}

public class UpdateNodePropertiesCommandHandler : ICommandHandler<UpdateNodePropertiesCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateNodePropertiesCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateNodePropertiesCommand command, CancellationToken cancellationToken = default)
    {
        var organizationId = _tenantService.GetCurrentTenantId();

        var node = await _context.LayoutGraphNodes
            .FirstOrDefaultAsync(n => n.Id == command.NodeId && n.OrganizationId == organizationId && n.DeletedAt == null, cancellationToken);

        if (node == null) return false;

        if (command.Name != null) node.SetName(command.Name);
        if (command.Rotation.HasValue) node.SetRotation(command.Rotation.Value);
        if (command.TrackClass != null) node.SetTrackClass(command.TrackClass);
        if (command.FrogNumber.HasValue) node.SetFrogNumber(command.FrogNumber.Value);
        if (command.ManufacturerPartCode != null) node.SetManufacturerPartCode(command.ManufacturerPartCode);
        if (command.ConfigJson != null) node.SetConfig(command.ConfigJson);

        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
