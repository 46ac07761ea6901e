/*
 * Runs DppImageGenerationService.EditImageAsync with Imagen as the provider and a dispatch-proxy
 * asset storage. A single handler plays both the HTTP client factory and the Imagen endpoint, and
 * it keeps the request body. That lets the test check that the job ends Completed and that the
 * source image bytes, base64-encoded, went out with the prompt.
 */
using System.Net;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Dpp.AI;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// An image edit through the generation service, Imagen answered by the test's own handler.
/// </summary>
public class DppImageGenerationServiceTests
{
    private static readonly Guid Org = Guid.NewGuid();
    private static readonly byte[] SourceBytes = [1, 2, 3, 4];

    private sealed class Handler : HttpMessageHandler, IHttpClientFactory
    {
        public string? Body;

        /// <summary>
        /// disposeHandler: false lets the service dispose each client it creates without disposing
        /// this handler, whose Body the test reads afterwards.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Body = await request.Content!.ReadAsStringAsync(cancellationToken);
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"predictions": [{"bytesBase64Encoded": "BQYH"}]}""", Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>Asset storage holding one source image; uploads come back as new assets.</summary>
    public class Storage : DispatchProxy
    {
        /// <summary>
        /// Calls are told apart only by method name. GetAssetAsync yields the source asset,
        /// DownloadBytesAsync yields SourceBytes, and any other call yields a new asset in the
        /// Generated category.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
        {
            nameof(IDppAssetStorageService.GetAssetAsync) => Task.FromResult<DppAsset?>(DppAsset.Create(Org, "Depot", DppAssetType.Image, DppAssetCategory.General, "https://blob.example/depot.png", "depot.png")),
            nameof(IDppAssetStorageService.DownloadBytesAsync) => Task.FromResult(SourceBytes),
            _ => Task.FromResult(DppAsset.Create(Org, "Edited", DppAssetType.Image, DppAssetCategory.Generated, "https://blob.example/edited.png"))
        };
    }

    [Fact]
    public async Task EditImageAsync_sends_the_source_image_with_the_prompt()
    {
        using var db = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), Org).CreateDbContext();
        var handler = new Handler();
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Gemini:ApiKey"] = "g-key" }).Build();
        var service = new DppImageGenerationService(db, DispatchProxy.Create<IDppAssetStorageService, Storage>(), configuration, handler, NullLogger<DppImageGenerationService>.Instance);

        var job = await service.EditImageAsync(Guid.NewGuid(), new ImageEditRequest { OrganizationId = Org, Provider = DppGenerationProvider.Imagen, Prompt = "Paint the depot red" });

        Assert.Equal(DppGenerationStatus.Completed, job.Status);
        // The search string has no spaces around the colon, so it matches only compactly
        // serialised JSON that carries the base64 of the four source bytes.
        Assert.Contains($"\"bytesBase64Encoded\":\"{Convert.ToBase64String(SourceBytes)}\"", handler.Body);
    }
}
