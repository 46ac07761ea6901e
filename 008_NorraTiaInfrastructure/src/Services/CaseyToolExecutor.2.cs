using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Repositories;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Infrastructure implementation of <see cref="ICaseyToolService"/>. Each tool
/// returns a JSON text blob that the model receives as a tool message. Every
/// query is tenant-scoped by the organization id.
/// </summary>
public sealed partial class CaseyToolExecutor(
    NorraTiaDbContext context,
    IRailEquipmentRepository railEquipmentRepository,
    IFrequencyRepository frequencyRepository) : ICaseyToolService
{
    private readonly NorraTiaDbContext _context = context;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; null members are left out to keep the
    /// tool JSON short.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public async Task<string> ExecuteAsync(
        Guid organizationId,
        string toolName,
        JsonElement arguments,
        CancellationToken ct)
    {
        // Tool names are matched against the interface method names, so renaming one of those
        // methods also changes the name the model has to send.
        return toolName switch
        {
            nameof(ICaseyToolService.ListRailEquipmentAsync) =>
                await ListRailEquipmentAsync(organizationId,
                    GetString(arguments, "type"),
                    GetString(arguments, "ownership"),
                    GetString(arguments, "status"),
                    ct),
            nameof(ICaseyToolService.ListFrequenciesAsync) =>
                await ListFrequenciesAsync(organizationId,
                    GetString(arguments, "category"),
                    GetString(arguments, "hasComment"),
                    ct),
            nameof(ICaseyToolService.SearchFrequenciesAsync) =>
                await SearchFrequenciesAsync(organizationId,
                    GetString(arguments, "q") ?? "",
                    GetInt(arguments, "limit") ?? 15,
                    ct),
            nameof(ICaseyToolService.GetFrequencyByIdAsync) =>
                await GetFrequencyByIdAsync(organizationId,
                    GetString(arguments, "id") ?? "",
                    ct),
            nameof(ICaseyToolService.CountRailEquipmentAsync) =>
                await CountRailEquipmentAsync(organizationId,
                    GetString(arguments, "type"),
                    GetString(arguments, "ownership"),
                    GetString(arguments, "status"),
                    ct),
            nameof(ICaseyToolService.GetRecentWiresAsync) =>
                await GetRecentWiresAsync(organizationId, arguments, ct),
            nameof(ICaseyToolService.ListWishlistsAsync) =>
                await ListWishlistsAsync(organizationId, ct),
            _ => Err($"Unknown tool: {toolName}")
        };
    }

    // -- Account data (live, tenant-scoped) ----------------------------------------

    private async Task<string> ListRailEquipmentAsync(
        Guid organizationId, string? type, string? ownership, string? status, CancellationToken ct)
    {
        // Returns only the first page of 50; total still carries the full match count, so the
        // model can tell when the list was cut short.
        var result = await railEquipmentRepository.GetPagedAsync(
            organizationId, search: null, type, ownership, status,
            page: 1, pageSize: 50, ct);
        var payload = new
        {
            total = result.TotalCount,
            items = result.Items.Select(r => new
            {
                id = r.Id,
                reportMark = r.ReportMark,
                type = r.Type.ToString(),
                description = r.Description,
                ownership = r.Ownership.ToString(),
                status = r.Status.ToString(),
                locationSummary = r.LocationSummary
            }).ToList()
        };
        return Ok(payload);
    }

    private async Task<string> CountRailEquipmentAsync(
        Guid organizationId, string? type, string? ownership, string? status, CancellationToken ct)
    {
        var query = _context.RailEquipment.Where(r => r.OrganizationId == organizationId && r.DeletedAt == null);
        // A value that does not parse as the enum is ignored rather than rejected, so an
        // unrecognised type, ownership or status widens the count instead of returning zero.
        if (!string.IsNullOrWhiteSpace(type) && Enum.TryParse<RailEquipmentType>(type, true, out var t))
            query = query.Where(r => r.Type == t);
        if (!string.IsNullOrWhiteSpace(ownership) && Enum.TryParse<OwnershipType>(ownership, true, out var o))
            query = query.Where(r => r.Ownership == o);
        if (!string.IsNullOrWhiteSpace(status) && Enum.TryParse<RailEquipmentStatus>(status, true, out var s))
            query = query.Where(r => r.Status == s);
        var count = await query.CountAsync(ct);
        return Ok(new { count });
    }

    private async Task<string> GetRecentWiresAsync(Guid organizationId, JsonElement args, CancellationToken ct)
    {
        // A missing or non-integer limit falls back to 15; the value reaches Take unchanged.
        var limit = GetInt(args, "limit") ?? 15;
        var wires = await _context.Set<Wire>()
            .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null)
            .OrderByDescending(w => w.SentAt)
            .Take(limit)
            .Select(w => new
            {
                id = w.Id,
                content = w.Content.Length > 300 ? w.Content.Substring(0, 300) + "..." : w.Content,
                title = w.Title,
                wireType = w.WireType.ToString(),
                userName = w.User.DisplayName ?? "Unknown",
                signalCount = w.SignalCount,
                platformTalkCount = w.PlatformTalkCount,
                routeCount = w.RouteCount,
                sentAt = w.SentAt
            })
            .ToListAsync(ct);
        // total is the number of rows returned, capped by limit, not the number of wires the
        // organisation has.
        return Ok(new { items = wires, total = wires.Count });
    }

    // -- Wishlists (live, tenant-scoped) -------------------------------------------

    private async Task<string> ListWishlistsAsync(Guid organizationId, CancellationToken ct)
    {
        var wishlists = await _context.Set<Wishlist>()
            .Where(w => w.OrganizationId == organizationId && w.DeletedAt == null)
            .OrderByDescending(w => w.IsDefault)
            .ThenBy(w => w.Name)
            .Select(w => new
            {
                id = w.Id,
                name = w.Name,
                description = w.Description,
                itemCount = w.ItemCount,
                totalValue = w.TotalValue,
                isDefault = w.IsDefault,
                isPublic = w.IsPublic
            })
            .ToListAsync(ct);
        // Both sums run over the rows already loaded; a null totalValue counts as 0, and an empty
        // list gives 0 for both.
        return Ok(new { items = wishlists, totalItems = wishlists.Sum(w => w.itemCount), totalValue = wishlists.Sum(w => w.totalValue ?? 0m) });
    }

    // -- Frequencies (cached, shared) ---------------------------------------------

    private async Task<string?> ResolveCategoryAsync(string? category, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(category)) return null;
        try
        {
            var cats = await frequencyRepository.GetCategoriesAsync(ct);
            var match = cats.FirstOrDefault(c => string.Equals(c.Name, category, StringComparison.OrdinalIgnoreCase));
            // A known category comes back with its stored casing; an unknown name is passed
            // through unchanged, so the filter then matches nothing and count is 0.
            return match?.Name ?? category;
        }
        catch
        {
            // Any failure while loading categories falls back to the caller's text, so the later
            // filter still runs as an exact case-insensitive match instead of the tool failing.
            return category;
        }
    }

    private async Task<string> ListFrequenciesAsync(Guid organizationId, string? category, string? hasComment, CancellationToken ct)
    {
        var resolved = await ResolveCategoryAsync(category, ct);
        var entries = await frequencyRepository.GetAllAsync(organizationId, ct);
        IEnumerable<NorraTia.Application.DTOs.FrequencyEntryDto> items = entries;
        if (!string.IsNullOrWhiteSpace(resolved))
            items = items.Where(f => string.Equals(f.Category, resolved, StringComparison.OrdinalIgnoreCase));
        var list = items.OrderBy(f => f.Id)
            .Select(f => new { id = f.Id, category = f.Category, rxFrequency = f.RxFrequency });
        // Counts the filtered sequence on its own pass; list is still lazy and is only enumerated
        // when Ok serializes it.
        var count = items.Count();
        return Ok(new { count, category = resolved, items = list });
    }

    private async Task<string> SearchFrequenciesAsync(Guid organizationId, string q, int limit, CancellationToken ct)
    {
        var entries = await frequencyRepository.SearchAsync(organizationId, q, ct);
        var items = entries.OrderBy(f => f.Id).Take(limit)
            .Select(f => new { id = f.Id, category = f.Category, rxFrequency = f.RxFrequency });
        // count is the full number of matches from the search, while shown echoes the requested
        // limit rather than the number of items returned; with 4 matches and limit 15 the payload
        // reads count 4, shown 15 and holds 4 items.
        return Ok(new { count = entries.Count, shown = limit, items });
    }

    private async Task<string> GetFrequencyByIdAsync(Guid organizationId, string id, CancellationToken ct)
    {
        var entries = await frequencyRepository.GetAllAsync(organizationId, ct);
        // Ids are compared case-insensitively against every entry loaded for the organisation; an
        // empty id matches nothing and yields the error payload.
        var f = entries.FirstOrDefault(e => string.Equals(e.Id, id, StringComparison.OrdinalIgnoreCase));
        if (f == null) return Err($"No frequency entry with id '{id}'.");
        return Ok(new { id = f.Id, category = f.Category, rxFrequency = f.RxFrequency });
    }

    // -- JSON helpers --------------------------------------------------------------

    private static string Err(string msg) => JsonSerializer.Serialize(new { error = msg }, JsonOptions);
    private static string Ok<T>(T obj) => JsonSerializer.Serialize(obj, JsonOptions);

    /// <summary>
    /// Returns null unless the arguments are an object holding a JSON string, so a number or
    /// boolean sent for a filter acts as if the filter were absent.
    /// </summary>
    private static string? GetString(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Values that are not numbers, or fall outside the Int32 range, give null, and the caller's
    /// default applies.
    /// </summary>
    private static int? GetInt(JsonElement el, string name) =>
        el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var v) ? v : null;
}
