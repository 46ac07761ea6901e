/*
 * Copies a gallery-shared layout into the current organization as a new layout. The source must be
 * public, have SharedAt set and not be soft-deleted. It may belong to any organization, since the
 * query has no OrganizationId condition. The handler copies the name, scale, status, description,
 * operations, technology, dispatcher, canvas and context settings, links the copy to its source,
 * and raises the source's fork count. Both changes go to the database through one SaveChangesAsync
 * call. Exceptions from the query or save propagate to the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Layouts;

public class ForkLayoutCommand : ICommand<ForkLayoutResult>
{
    /// <summary>
    /// Id of a shared layout, which need not belong to the caller's organization.
    /// </summary>
    public Guid SourceLayoutId { get; set; }
}

public class ForkLayoutResult
{
    public bool Success { get; set; }
    /// <summary>
    /// Left as Guid.Empty when Success is false.
    /// </summary>
    public Guid NewLayoutId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ForkLayoutCommandHandler : ICommandHandler<ForkLayoutCommand, ForkLayoutResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public ForkLayoutCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<ForkLayoutResult> HandleAsync(ForkLayoutCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (!tenantId.HasValue)
        {
            return new ForkLayoutResult { Success = false, ErrorMessage = "Organization context not found" };
        }

        var source = await _context.Layouts
            .FirstOrDefaultAsync(l => l.Id == command.SourceLayoutId
                && l.SharedAt != null
                && l.IsPublic
                && l.DeletedAt == null, cancellationToken);

        if (source == null)
        {
            return new ForkLayoutResult { Success = false, ErrorMessage = "Shared layout not found" };
        }

        // Era and freelanced are placeholders here; UpdateLayoutContext below overwrites them with
        // the source's values. Example: a source named "Yard" gives "Yard (Fork)". Dimensions,
        // theme, location, track plan, features and visibility are not copied.
        var forked = Layout.Create(
            organizationId: tenantId.Value,
            name: $"{source.Name} (Fork)",
            scale: source.Scale,
            status: source.Status,
            description: source.Description,
            primaryEra: null,
            isFreelanced: false);

        forked.ConfigureForOperations(
            source.SupportsOperations,
            source.MaxTrains,
            source.MaxOperators,
            source.SessionDuration,
            source.ComplexityLevel);

        forked.UpdateOperationsTechnology(
            source.HasDCC,
            source.HasJMRI,
            source.HasRFIDReaders,
            source.HasCameras,
            source.HasSignalSystem);

        // A null or empty dispatcher layout is left uncopied.
        if (!string.IsNullOrEmpty(source.DispatcherLayout))
        {
            forked.UpdateDispatcherLayout(source.DispatcherLayout);
        }

        forked.UpdateCanvasSettings(source.CanvasWidth, source.CanvasHeight, source.GridSize, source.SnapToGrid);
        forked.UpdateLayoutContext(source.LayoutType, source.PrimaryEra, source.PrototypeRailroad, source.GeographicRegion, source.IsFreelanced);
        // Records the source's Id on the copy so it can be traced back.
        forked.SetForkSource(source.Id);

        // The source row is modified alongside the insert, so the fork count and the new layout
        // are saved together by the call below.
        source.IncrementForkCount();

        _context.Layouts.Add(forked);
        await _context.SaveChangesAsync(cancellationToken);

        return new ForkLayoutResult { Success = true, NewLayoutId = forked.Id };
    }
}
