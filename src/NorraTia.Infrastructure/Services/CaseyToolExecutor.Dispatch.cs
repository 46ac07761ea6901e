using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.DTOs.AiChat;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Infrastructure implementation of <see cref="ICaseyToolService"/>. Each tool
/// returns a JSON text blob that the model receives as a tool message. Every
/// query is tenant-scoped by the organization id.
/// </summary>
public sealed partial class CaseyToolExecutor(TenantDbContext context) : ICaseyToolService
{
    private readonly TenantDbContext _context = context;

    /// <summary>
    /// Web defaults give camelCase, case-insensitive names; null members are left out to keep the
    /// tool JSON short.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    public IReadOnlyList<CaseyToolDefinition> GetToolDefinitions() => BuildToolDefinitions();

    public Task<string> ExecuteToolAsync(string toolName, string argumentsJson, Guid organizationId, Guid userId, CancellationToken cancellationToken = default)
        => ExecuteToolAsync(toolName, argumentsJson, organizationId, userId, [], cancellationToken);

    /// <summary>
    /// No tool with a handler here reads the attachments (save_photo, the one that would, has none),
    /// so both overloads run the same dispatch.
    /// </summary>
    public async Task<string> ExecuteToolAsync(string toolName, string argumentsJson, Guid organizationId, Guid userId, List<ChatAttachmentDto> attachments, CancellationToken cancellationToken = default)
    {
        using var arguments = JsonDocument.Parse(string.IsNullOrWhiteSpace(argumentsJson) ? "{}" : argumentsJson);
        return await ExecuteAsync(organizationId, toolName, arguments.RootElement, cancellationToken);
    }

    public async Task<string> ExecuteAsync(
        Guid organizationId,
        string toolName,
        JsonElement arguments,
        CancellationToken ct)
    {
        // Tool names are the snake_case names BuildToolDefinitions gives; a defined tool with no
        // handler here answers like an unknown one.
        return toolName switch
        {
            "get_item_details" => await GetItemDetails(organizationId, arguments, ct),
            "get_wishlists" => await ListWishlistsAsync(organizationId, ct),
            "get_main_line" => await GetRecentWiresAsync(organizationId, arguments, ct),
            _ => Err($"Unknown tool: {toolName}")
        };
    }

    // -- Account data (live, tenant-scoped) ----------------------------------------

    private async Task<string> GetRecentWiresAsync(Guid organizationId, JsonElement args, CancellationToken ct)
    {
        // A missing or non-integer maxResults falls back to 15; the value reaches Take unchanged.
        var limit = GetInt(args, "maxResults") ?? 15;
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
