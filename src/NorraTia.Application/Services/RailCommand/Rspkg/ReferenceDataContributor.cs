/*
 * Writes four JSON files under reference/ in a zip package: element types from the in-memory
 * catalog, then this layout's active rulesets, every signaling system with its aspects, and active
 * hardware products. Database reads use AsNoTracking. Each set is projected to an anonymous shape,
 * so only the listed properties are serialized. The entries are written one after another through
 * a shared helper.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;

using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Captures the reference data needed to recognize, name, and
/// validate the designs in the package offline: element types, operating
/// rules, signaling systems, and product catalog.
/// </summary>
public sealed class ReferenceDataContributor : IRspkgContentContributor
{
    private readonly IApplicationDbContext _db;
    private readonly IElementTypeCatalog _elementCatalog;

    public ReferenceDataContributor(
        IApplicationDbContext db,
        IElementTypeCatalog elementCatalog)
    {
        _db = db;
        _elementCatalog = elementCatalog;
    }

    /// <summary>
    /// Matches the reference/ prefix used by every entry path this contributor writes.
    /// </summary>
    public string Section => "reference";
    public int Order => 5;

    /// <summary>
    /// Each step is awaited before the next. A failure or cancellation partway leaves the earlier
    /// entries already in the archive.
    /// </summary>
    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // Element types come from the catalog service rather than the database, so no layout or
        // organization filter applies to them.
        var elementTypes = _elementCatalog.GetAll()
            .Select(et => new
            {
                et.Id,
                et.Code,
                et.Band,
                et.DisplayName,
                et.ConnectionsJson,
                et.IsTrackElement,
                et.DefaultZIndex,
            })
            .ToList();
        await AddJsonEntryAsync(archive, "reference/element-types.json", elementTypes, ct);

        // Active, non-deleted operating rules (device capability matrix)
        // of this layout.
        var rulesRows = await _db.LayoutRulesets
            .AsNoTracking()
            .Where(r => r.LayoutId == layoutId && r.IsActive && r.DeletedAt == null)
            .Select(r => new { r.Id, r.Name, r.RulesetJson, r.Version })
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "reference/operating-rules.json", rulesRows, ct);

        // No filter is applied, so every signaling system is exported. Each system's aspects are
        // ordered by ascending SortOrder before being listed.
        var signalingSystems = await _db.SignalingSystems
            .AsNoTracking()
            .Include(s => s.Aspects)
            .Select(s => new
            {
                s.Id,
                s.Name,
                s.Code,
                s.Description,
                Aspects = s.Aspects
                    .Select(a => new
                    {
                        a.Id,
                        a.Name,
                        a.Code,
                        a.MaxSpeedMph,
                        a.RequiresStop,
                        a.SortOrder,
                    })
                    .OrderBy(a => a.SortOrder)
                    .ToList(),
            })
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "reference/signaling-systems.json", signalingSystems, ct);

        // Only products with IsActive set are exported, independent of the layout being packaged.
        var products = await _db.HardwareProductCatalog
            .AsNoTracking()
            .Where(p => p.IsActive)
            .Select(p => new
            {
                p.Id,
                p.Manufacturer,
                p.ProductCode,
                p.ProductName,
                p.Category,
                p.AddressType,
                p.Protocol,
                p.UnitsPerBoard,
                p.BoardMin,
                p.BoardMax,
                p.UnitLabelsJson,
                p.FormulaExpression,
                p.Description,
            })
            .ToListAsync(ct);
        await AddJsonEntryAsync(archive, "reference/hardware-products.json", products, ct);
    }

    private static async Task AddJsonEntryAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(path);
        // Await using disposes the entry stream when the method ends, which finishes writing that
        // entry. A zip in create mode allows only one open entry stream, so the next CreateEntry
        // call depends on this.
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, cancellationToken: ct);
    }
}
