/*
 * Exercises CaseyAvatarService over an EF InMemory tenant context, with fakes for image generation
 * and blob storage. Regenerating an era produces a portrait and uploads it under a versioned path
 * and a latest pointer. It also records a registry row that supersedes the previous current row
 * for the same organisation and era; platform rows have no organisation. GetCurrentAvatarsAsync
 * merges these rows into one entry per catalogue era.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.AzureAi;
using NorraTia.Infrastructure.Services.Casey;
using static NorraTia.Tests.Application.ScheduledJobTests;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Casey's era portraits: generated, uploaded to blob storage and recorded as the era's current avatar.
/// </summary>
public class CaseyAvatarServiceTests
{
    private static TenantDbContext Context(Guid tenant) =>
        new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options, tenant)
            .CreateDbContext();

    /// <summary>
    /// Records each generation request and answers with the given bytes and a fixed deployment
    /// name, which later comes back as the row's generation model.
    /// </summary>
    private static IFluxImageGenerationClient Flux(List<FluxImageGenerationRequest> requests, byte[] image) =>
        Fake<IFluxImageGenerationClient>.With((_, args) =>
        {
            var request = (FluxImageGenerationRequest)args![0]!;
            requests.Add(request);
            return Task.FromResult(new FluxImageGenerationResult
            {
                ImageBytes = image, ContentType = "image/jpeg", Prompt = request.Prompt,
                DeploymentName = "FLUX.2-pro", GeneratedAt = new DateTime(2026, 12, 13, 22, 0, 0, DateTimeKind.Utc),
            });
        });

    /// <summary>Blob storage that records uploads and fails the paths <paramref name="fails"/> picks.</summary>
    private static IStorageService Storage(List<string> uploads, Func<string, bool> fails) =>
        Fake<IStorageService>.With((_, args) =>
        {
            // Joins the fourth and second upload arguments into the path form the asserts compare.
            // Paths chosen by fails get a failed result and are not recorded.
            var path = $"{args![3]}/{args[1]}";
            if (fails(path)) return Task.FromResult(Result<StorageUploadResult>.Failure("blob store down"));
            uploads.Add(path);
            return Task.FromResult(Result<StorageUploadResult>.Success(new StorageUploadResult { Url = "https://blobs/" + path }));
        });

    /// <summary>
    /// The container name option is blank, yet uploads still land under casey-avatars, as the
    /// asserts show.
    /// </summary>
    private static CaseyAvatarService Service(IFluxImageGenerationClient flux, IStorageService storage, TenantDbContext context) =>
        new(flux, storage, context, Options.Create(new FluxImageGenerationOptions { AvatarContainerName = " " }),
            NullLogger<CaseyAvatarService>.Instance);

    [Fact]
    public async Task Regenerating_supersedes_the_eras_current_avatar_and_a_tenant_row_wins_over_the_platform_row()
    {
        var tenant = Guid.NewGuid();
        using var context = Context(tenant);
        var (requests, uploads) = (new List<FluxImageGenerationRequest>(), new List<string>());
        var service = Service(Flux(requests, [1, 2, 3]), Storage(uploads, _ => false), context);

        // Era codes match regardless of case and are stored in upper case. All three calls
        // therefore target STEAM: the first as the platform avatar, the other two for the tenant.
        await service.RegenerateForEraAsync("steam", null);
        await service.RegenerateForEraAsync("STEAM", tenant);
        var latest = await service.RegenerateForEraAsync("Steam", tenant);

        Assert.All(requests, r => Assert.Equal(service.PreviewPromptForEra("STEAM"), r.Prompt));
        Assert.Contains("casey-avatars/platform/STEAM/latest.jpg", uploads);
        Assert.Equal($"https://blobs/casey-avatars/org/{tenant:N}/STEAM/{latest.Version}.jpg", latest.BlobUri);
        Assert.Contains($"casey-avatars/org/{tenant:N}/STEAM/latest.jpg", uploads);

        // Three rows result: the platform row, the tenant's first row (no longer current), and the
        // tenant's latest row as current.
        var rows = await context.CaseyAvatarRegistry.ToListAsync();
        Assert.Equal(3, rows.Count);
        Assert.Equal(1, rows.Count(a => a.OrganizationId == tenant && !a.IsCurrent));
        var current = Assert.Single(rows, a => a.OrganizationId == tenant && a.IsCurrent);
        Assert.Equal(("STEAM", latest.BlobUri, "FLUX.2-pro"), (current.EraCode, current.BlobUri, current.GenerationModel));
        Assert.Single(rows, a => a.OrganizationId == null && a.IsCurrent);

        // The tenant view lists every catalogue era in catalogue order. For STEAM the tenant row
        // wins over the platform row. An era with no row, such as PIONEER, shows as not current,
        // with an empty blob URI and its preview prompt.
        var tenantView = await service.GetCurrentAvatarsAsync(tenant);
        Assert.Equal(CaseyAvatarPromptCatalog.All.Select(d => d.EraCode), tenantView.Select(a => a.EraCode));
        Assert.Equal(latest.BlobUri, tenantView.Single(a => a.EraCode == "STEAM").BlobUri);
        var pioneer = tenantView.Single(a => a.EraCode == "PIONEER");
        Assert.Equal((false, "", service.PreviewPromptForEra("pioneer")), (pioneer.IsCurrent, pioneer.BlobUri, pioneer.Prompt));
        Assert.Null((await service.GetCurrentAvatarsAsync(null)).Single(a => a.EraCode == "STEAM").OrganizationId);
    }

    [Fact]
    public async Task An_unknown_era_or_a_failed_upload_stores_nothing_but_a_failed_latest_pointer_does_not_block()
    {
        var tenant = Guid.NewGuid();
        using var context = Context(tenant);
        var (requests, uploads) = (new List<FluxImageGenerationRequest>(), new List<string>());
        var service = Service(Flux(requests, [1, 2, 3]),
            Storage(uploads, path => path.Contains("/PIONEER/") || path.EndsWith("TRANSITION/latest.jpg")), context);

        // An unknown era throws before any image is requested, and a failed PIONEER upload throws
        // without writing a row.
        await Assert.ThrowsAsync<ArgumentException>(() => service.RegenerateForEraAsync("DIESELPUNK", tenant));
        Assert.Empty(requests);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.RegenerateForEraAsync("PIONEER", tenant));
        // Only the TRANSITION latest pointer fails here. The versioned upload succeeded, so the
        // era still gets its single current row.
        var transition = await service.RegenerateForEraAsync("TRANSITION", tenant);

        var row = Assert.Single(await context.CaseyAvatarRegistry.ToListAsync());
        Assert.Equal(("TRANSITION", transition.BlobUri, true), (row.EraCode, row.BlobUri, row.IsCurrent));
    }
}
