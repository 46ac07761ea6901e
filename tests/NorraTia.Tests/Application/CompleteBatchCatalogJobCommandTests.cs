/*
 * Completes a batch catalog job whose three completed items each point to a draft RollingStock.
 * ExcludedItemIds holds the first draft's asset id and the second item's id, so exclusion is
 * tested by both kinds of id. The test expects each excluded draft to stay a draft and get a
 * DeletedAt. The third draft should be promoted, meaning it is no longer a draft and is not
 * deleted. A warning should count the two exclusions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.BatchCatalog;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Tests.Application;

/// <summary>
/// Completing a batch catalog job through CompleteBatchCatalogJobCommandHandler on the device-side
/// TenantDbContext (EF InMemory): its drafts are promoted, all but the excluded ones.
/// </summary>
public class CompleteBatchCatalogJobCommandTests
{
    /// <summary>
    /// Reports the same tenant id through both getters. SetCurrentTenant and ClearCurrentTenant do
    /// nothing, so the handler always sees tenantId.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    [Fact]
    public async Task A_draft_excluded_by_its_asset_id_or_its_item_id_is_deleted_and_the_others_are_promoted()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(InMemoryTenantContexts.NewDatabase());
        context.SetTenantId(org);
        var job = BatchCatalogJob.CreateBatchUpload(org, "Shelf 3");
        // Builds three boxcars with road numbers "1", "2" and "3".
        var drafts = Enumerable.Range(1, 3).Select(n => RollingStock.Create(org, "GN", "Great Northern", RollingStockType.Boxcar, "HO", $"{n}")).ToList();
        // The indexed Select passes n from 0 to 2. Each item's index is n and its file name is
        // "n.jpg", so draft 1 pairs with item 0 and "0.jpg".
        var items = drafts.Select((draft, n) =>
        {
            draft.MarkAsDraft();
            var item = BatchCatalogItem.CreateForPhoto(org, job.Id, Guid.NewGuid(), n, $"{n}.jpg", 1000);
            item.SetDraftAsset(draft.Id);
            item.MarkCompleted();
            return item;
        }).ToList();
        context.AddRange(drafts);
        context.AddRange(items);
        context.Add(job);
        await context.SaveChangesAsync();
        var handler = new CompleteBatchCatalogJobCommandHandler(context, new FixedTenant(org), null!, NullLogger<CompleteBatchCatalogJobCommandHandler>.Instance);

        // drafts[0].Id is an asset id and items[1].Id is an item id. Both appear in
        // ExcludedItemIds.
        var result = await handler.HandleAsync(new CompleteBatchCatalogJobCommand(job.Id) { ExcludedItemIds = [drafts[0].Id, items[1].Id] });

        Assert.True(result.Success, result.ErrorMessage);
        // IgnoreQueryFilters reads every row, so the checks do not depend on whether the context's
        // global filters hide deleted or draft rows.
        var stored = await context.RollingStocks.IgnoreQueryFilters().AsNoTracking().ToDictionaryAsync(r => r.Id);
        Assert.True(stored[drafts[0].Id].IsDraft);
        Assert.NotNull(stored[drafts[0].Id].DeletedAt);
        Assert.True(stored[drafts[1].Id].IsDraft);
        Assert.NotNull(stored[drafts[1].Id].DeletedAt);
        Assert.False(stored[drafts[2].Id].IsDraft);
        Assert.Null(stored[drafts[2].Id].DeletedAt);
        // The warning counts 2 because two ids were listed, one matching a draft and one matching
        // an item.
        Assert.Contains("2 items were excluded from promotion", result.Warnings);
    }
}
