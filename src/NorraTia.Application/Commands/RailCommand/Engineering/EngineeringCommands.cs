/*
 * Holds the result records and the tenant-checked loaders that the engineering slow-order and
 * work-window commands share. Each loader reads the current tenant and fetches the row by id while
 * bypassing global query filters. It then returns either the entity or an error message, so
 * callers can report missing rows and rows of another organization differently.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand.Engineering;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>Public lifecycle snapshot returned by every slow-order command.</summary>
public record SlowOrderActionResult
{
    public Guid SlowOrderId { get; init; }
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Status is the enum member's name as text, so the result carries no enum type.
    /// </summary>
    internal static SlowOrderActionResult From(SlowOrderLog order) => new()
    {
        SlowOrderId = order.Id,
        Status = order.Status.ToString(),
    };
}

/// <summary>Public lifecycle snapshot returned by every work-window command.</summary>
public record WorkWindowActionResult
{
    public Guid WorkWindowId { get; init; }
    public string Status { get; init; } = string.Empty;

    internal static WorkWindowActionResult From(WorkWindow window) => new()
    {
        WorkWindowId = window.Id,
        Status = window.Status.ToString(),
    };
}

/// <summary>
/// Shared tenant-scoped load for the RailCommand engineering write commands.
/// Ignores the global query filter, then asserts ownership explicitly so a
/// foreign-org row (or a missing tenant) yields a clear failure.
/// </summary>
internal static class EngineeringCommandSupport
{
    public static async Task<(SlowOrderLog? Order, string? Error)> LoadOwnedSlowOrderAsync(
        IApplicationDbContext context,
        ITenantService tenantService,
        Guid slowOrderId,
        CancellationToken ct)
    {
        var tenantId = tenantService.GetCurrentTenantId();
        // Without a tenant no query runs, and the caller gets a tenant error rather than a
        // not-found error.
        if (tenantId == Guid.Empty)
            return (null, "No active tenant.");

        // IgnoreQueryFilters drops every global filter, so the soft-delete condition DeletedAt ==
        // null is written out again here, and deleted rows read as not found.
        var order = await context.SlowOrderLogs
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(s => s.Id == slowOrderId && s.DeletedAt == null, ct);

        if (order is null)
            return (null, $"Slow order {slowOrderId} not found.");
        // Ownership is checked only after the row is found, so a foreign row gives the
        // authorization message instead of not-found.
        if (order.OrganizationId != tenantId)
            return (null, "Not authorized: slow order belongs to another organization.");

        return (order, null);
    }

    /// <summary>
    /// Follows the same steps and check order as the slow-order loader, applied to work windows.
    /// </summary>
    public static async Task<(WorkWindow? Window, string? Error)> LoadOwnedWorkWindowAsync(
        IApplicationDbContext context,
        ITenantService tenantService,
        Guid workWindowId,
        CancellationToken ct)
    {
        var tenantId = tenantService.GetCurrentTenantId();
        if (tenantId == Guid.Empty)
            return (null, "No active tenant.");

        var window = await context.WorkWindows
            .IgnoreQueryFilters()
            .FirstOrDefaultAsync(w => w.Id == workWindowId && w.DeletedAt == null, ct);

        if (window is null)
            return (null, $"Work window {workWindowId} not found.");
        if (window.OrganizationId != tenantId)
            return (null, "Not authorized: work window belongs to another organization.");

        return (window, null);
    }
}
