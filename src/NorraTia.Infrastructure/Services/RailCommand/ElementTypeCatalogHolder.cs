using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Domain.RailCommand.CellConnections;
using NorraTia.Domain.Topology;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Singleton wrapper that holds an ElementTypeCatalog snapshot. Implements IElementTypeCatalog
/// and supports lock-free reads. Constructed with an empty catalog and replaced after the
/// async StartAsync load.
/// </summary>
public sealed class ElementTypeCatalogHolder : IElementTypeCatalog
{
    private volatile IElementTypeCatalog _catalog = ElementTypeCatalog.CreateFromSnapshot(Array.Empty<ElementTypeDto>());

    /// <summary>Replaces the inner catalog snapshot atomically. Safe to call from any thread.</summary>
    public void SetCatalog(IElementTypeCatalog catalog) => _catalog = catalog;

    // ── IElementTypeCatalog — delegates to the current snapshot ──────────────

    /// <inheritdoc/>
    public ElementTypeDto GetById(int id) => _catalog.GetById(id);

    /// <inheritdoc/>
    public ElementTypeDto GetByCode(string code) => _catalog.GetByCode(code);

    /// <inheritdoc/>
    public IReadOnlyList<ElementTypeDto> GetByBand(SwitchboardBand band) => _catalog.GetByBand(band);

    /// <inheritdoc/>
    public IReadOnlyList<ElementTypeDto> GetAll() => _catalog.GetAll();

    /// <inheritdoc/>
    public IReadOnlyList<CellDirection> GetConnections(int elementTypeId, int orientation) =>
        _catalog.GetConnections(elementTypeId, orientation);

    /// <inheritdoc/>
    public IReadOnlyList<RSPPort> GetPorts(int elementTypeId, int orientation) =>
        _catalog.GetPorts(elementTypeId, orientation);

    /// <inheritdoc/>
    public IReadOnlyList<RSPInternalRoute> GetInternalRoutes(int elementTypeId) =>
        _catalog.GetInternalRoutes(elementTypeId);
}
