/*
 * Updates a layout's era, prototype railroad, region and freelance flag for the current tenant,
 * and sets a default signaling system when a code is given. It returns false when no undeleted
 * layout of that tenant matches the Id. The layout's existing LayoutType is passed back unchanged.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.SharedKernel;
using NorraTia.Domain.Enums;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.Layouts;

public class UpdateLayoutContextCommand : ICommand<bool>
{
    public Guid LayoutId { get; set; }
    public RailroadEra? PrimaryEra { get; set; }
    /// <summary>
    /// IsFreelanced is a plain bool, so a command that leaves it out sends false.
    /// </summary>
    public bool IsFreelanced { get; set; }
    public string? PrototypeRailroad { get; set; }
    public string? GeographicRegion { get; set; }
    public string? DefaultSignalingSystemCode { get; set; }
    public string? DefaultMeasurementSystem { get; set; }
}

public class UpdateLayoutContextCommandHandler : ICommandHandler<UpdateLayoutContextCommand, bool>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateLayoutContextCommandHandler(
        IApplicationDbContext context,
        ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<bool> HandleAsync(
        UpdateLayoutContextCommand command,
        CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();

        var layout = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == command.LayoutId 
                && l.OrganizationId == tenantId 
                && l.DeletedAt == null, cancellationToken);

        if (layout == null)
            return false;

        // PrimaryEra, PrototypeRailroad and GeographicRegion are passed as given, nulls included,
        // rather than falling back to the stored values.
        layout.UpdateLayoutContext(
            layout.LayoutType,
            command.PrimaryEra,
            command.PrototypeRailroad,
            command.GeographicRegion,
            command.IsFreelanced);

        // A null or empty code leaves the current default signaling system untouched.
        if (!string.IsNullOrEmpty(command.DefaultSignalingSystemCode))
            layout.SetDefaultSignalingSystem(command.DefaultSignalingSystemCode);

        await _context.SaveChangesAsync(cancellationToken);

        return true;
    }
}
