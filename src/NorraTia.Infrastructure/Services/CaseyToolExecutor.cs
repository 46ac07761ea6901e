/*
 * Looks up one rolling stock record for an organization and returns it as a JSON string, reporting
 * a bad id or a missing record as a JSON error object instead of throwing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Executes Casey tool calls against the NorraTia database.
/// Each tool maps to an Entity Framework query with organization isolation.
/// </summary>
public sealed partial class CaseyToolExecutor : ICaseyToolService
{
    /// <summary>
    /// Every path returns serialized JSON, so the caller always gets text back.
    /// </summary>
    private async Task<string> GetItemDetails(Guid orgId, JsonElement args, CancellationToken ct)
    {
        var itemId = GetString(args, "itemId");
        // A missing, empty or non-GUID value such as "abc" returns the error before any database
        // query runs.
        if (string.IsNullOrEmpty(itemId) || !Guid.TryParse(itemId, out var id))
            return JsonSerializer.Serialize(new { error = "Invalid or missing itemId" }, JsonOptions);

        // Matching on both id and orgId makes a record owned by another organization look the same
        // as a missing one; rows with DeletedAt set are skipped as deleted.
        var item = await _context.Set<RollingStock>()
            .Where(r => r.Id == id && r.OrganizationId == orgId && r.DeletedAt == null)
            .Select(r => new
            {
                id = r.Id,
                name = r.Name,
                reportingMark = r.ReportingMark,
                roadNumber = r.RoadNumber,
                roadName = r.RoadName,
                type = r.Type.ToString(),
                scale = r.Scale,
                manufacturer = r.Manufacturer,
                modelNumber = r.ModelNumber,
                condition = r.Condition.ToString(),
                currentValue = r.CurrentValue,
                purchasePrice = r.PurchasePrice,
                purchaseDate = r.PurchaseDate,
                notes = r.Notes,
                era = r.Era,
                hasDcc = r.HasDcc,
                hasSound = r.HasSound,
                createdAt = r.CreatedAt,
                updatedAt = r.UpdatedAt
            })
            .FirstOrDefaultAsync(ct);

        // The not-found message echoes the parsed id.
        return item == null
            ? JsonSerializer.Serialize(new { error = $"Item not found: {id}" }, JsonOptions)
            : JsonSerializer.Serialize(item, JsonOptions);
    }
}
