/*
 * Checks that MarketDataIngestionJob ends with a cancellation exception when its token is
 * signalled during the first HTTP fetch. One stub serves as both the client factory and the
 * message handler, so each request from the real EbaySoldListingsIngestor reaches it. The stub
 * counts the request, cancels the job's token, then throws if the request's own token is
 * cancelled.
 */
using System.Diagnostics.Metrics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.DataPipeline.Configuration;
using NorraTia.Application.DataPipeline.Ingestors;
using NorraTia.Application.Jobs;

namespace NorraTia.Tests.Application;

/// <summary>
/// The daily eBay sold-listings ingestion run through its real ingestor over a recording HTTP handler.
/// </summary>
public class MarketDataIngestionJobTests
{
    /// <summary>Stands in for the eBay API; the job's token is signalled while the first search is being fetched.</summary>
    private sealed class CancelWhileFetching(CancellationTokenSource job) : HttpMessageHandler, IHttpClientFactory
    {
        public int Requests;

        /// <summary>
        /// disposeHandler false keeps the shared stub usable after each client is disposed.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            job.Cancel();
            // This throws only when the token given to the request is tied to the job token
            // cancelled just above.
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK));
        }
    }

    [Fact]
    public async Task A_run_cancelled_during_a_fetch_ends_cancelled_instead_of_completing()
    {
        using var cancel = new CancellationTokenSource();
        var ebay = new CancelWhileFetching(cancel);
        var job = new MarketDataIngestionJob(null!,
            new EbaySoldListingsIngestor(ebay, Options.Create(new RapidApiSettings()), NullLogger<EbaySoldListingsIngestor>.Instance),
            new ServiceCollection().AddMetrics().BuildServiceProvider().GetRequiredService<IMeterFactory>(), NullLogger<MarketDataIngestionJob>.Instance);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => job.ExecuteAsync(cancel.Token));
        // Exactly one request means the job made no further fetch after the cancellation.
        Assert.Equal(1, ebay.Requests);
    }
}
