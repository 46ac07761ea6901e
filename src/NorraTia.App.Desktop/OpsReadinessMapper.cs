/*
 * Converts the transport readiness DTO into the operator report, copying scores, flags and counts
 * as they arrive and filling gaps in the string fields.
 */
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Maps the transport <see cref="OpsReadinessDto"/> to the operator <see cref="OpsReadinessReport"/>.</summary>
internal static class OpsReadinessMapper
{
    public static OpsReadinessReport? ToReport(OpsReadinessDto? dto)
    {
        if (dto is null)
            return null;

        // A null item list becomes an empty one; a blank label falls back to the key, and every
        // other missing string becomes empty, so views need no null checks on item fields.
        var items = (dto.Items ?? new List<OpsReadinessItemDto>())
            .Select(i => new OpsReadinessItem(
                Key: i.Key,
                Label: string.IsNullOrWhiteSpace(i.Label) ? i.Key : i.Label,
                Description: i.Description ?? string.Empty,
                Weight: i.Weight,
                IsComplete: i.IsComplete,
                Evidence: i.Evidence ?? string.Empty,
                ActionLabel: i.ActionLabel ?? string.Empty,
                ActionSurface: i.ActionSurface ?? string.Empty,
                ActionHref: i.ActionHref ?? string.Empty,
                ActionHint: i.ActionHint ?? string.Empty))
            .ToList();

        // BlockingReason goes the other way: blank or whitespace becomes null, so callers test
        // only for null. The item counts are copied from the DTO, not recomputed from the items
        // list.
        return new OpsReadinessReport(
            LayoutId: dto.LayoutId,
            LayoutName: dto.LayoutName,
            Score: dto.Score,
            RequiredScore: dto.RequiredScore,
            IsReady: dto.IsReady,
            BlockingReason: string.IsNullOrWhiteSpace(dto.BlockingReason) ? null : dto.BlockingReason,
            CompletedItemCount: dto.CompletedItemCount,
            TotalItemCount: dto.TotalItemCount,
            Items: items);
    }
}
