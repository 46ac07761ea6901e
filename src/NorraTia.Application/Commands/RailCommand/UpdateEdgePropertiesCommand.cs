using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

/// <summary>
/// Updates editable edge properties (track class, part code, max speed) without touching geometry.
/// </summary>
public class UpdateEdgePropertiesCommand : ICommand<bool>
{
    public Guid EdgeId { get; set; }
    public string? TrackClass { get; set; }
    public string? ManufacturerPartCode { get; set; }
    public int? MaxSpeedMph { get; set; }
}

/// <summary>
/// Patch semantics: each property is changed only when the command supplies it.
/// </summary>
public class UpdateEdgePropertiesCommandHandler : ICommandHandler<UpdateEdgePropertiesCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateEdgePropertiesCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(UpdateEdgePropertiesCommand command, CancellationToken cancellationToken = default)
    {
        // Only live edges in the current tenant match; any other id returns false.
        var tenantId = _tenantService.GetCurrentTenantId();
        var edge = await _context.LayoutGraphEdges
            .FirstOrDefaultAsync(e => e.Id == command.EdgeId && e.OrganizationId == tenantId && e.DeletedAt == null, cancellationToken);

        if (edge == null)
        {
            return false;
        }

        // Null means "leave unchanged", so this command cannot clear a field. An empty string is
        // passed to the setter as given.
        if (command.TrackClass != null)
        {
            edge.SetTrackClass(command.TrackClass);
        }

        if (command.ManufacturerPartCode != null)
        {
            edge.SetManufacturerPartCode(command.ManufacturerPartCode);
        }

        // A null speed is skipped, but 0 is passed through like any other value.
        if (command.MaxSpeedMph.HasValue)
        {
            edge.SetMaxSpeed(command.MaxSpeedMph.Value);
        }

        // Returns true after saving even when the command supplied no fields.
        await _context.SaveChangesAsync(cancellationToken);
        return true;
    }
}
