/*
 * Checks that TikTokConnector.GetAnalyticsAsync queries a BASIC report for the advertiser named in
 * the request and reads impressions from the response. The organization gets a TikTok connection
 * with unexpired credentials in an in-memory tenant context. One handler serves as both the HTTP
 * handler and the client factory for the connector and both OAuth services, so every outbound call
 * lands in it.
 */
using System.Net;
using System.Text;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Services.Dpp;
using NorraTia.Infrastructure.Services.Dpp.Core;
using NorraTia.Infrastructure.Services.Dpp.Platforms;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A TikTok Ads report through the connector, TikTok answered by the test's own handler.
/// </summary>
public class TikTokConnectorTests
{
    private sealed class Handler : HttpMessageHandler, IHttpClientFactory
    {
        /// <summary>
        /// Keeps only the most recent URI, so the query assertions describe the last call the
        /// connector made.
        /// </summary>
        public Uri? Requested;

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requested = request.RequestUri;
            // Every request gets code 0 and a single metrics row, and the test reads its
            // impressions of 1200 back from the analytics result.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"code":0,"data":{"list":[{"metrics":{"impressions":1200,"clicks":30,"spend":4.5}}]}}""", Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task GetAnalyticsAsync_asks_for_a_basic_report_of_the_requests_advertiser()
    {
        var org = Guid.NewGuid();
        using var db = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), org).CreateDbContext();
        var connection = DppPlatformConnection.Create(org, DppPlatform.TikTok);
        // The expiry is a day after now, keeping the stored token unexpired while the test runs.
        connection.SetCredentials("tt-access", "tt-refresh", DateTime.UtcNow.AddDays(1), "report.read", "user-1");
        db.DppPlatformConnections.Add(connection);
        await db.SaveChangesAsync();
        var handler = new Handler();
        var configuration = new ConfigurationBuilder().Build();
        var oauth = new DppOAuthService(db, new DppTokenExchangeService(handler, configuration, NullLogger<DppTokenExchangeService>.Instance),
            null!, handler, configuration, NullLogger<DppOAuthService>.Instance);
        var connector = new TikTokConnector(handler, oauth, NullLogger<TikTokConnector>.Instance);

        var analytics = await connector.GetAnalyticsAsync(connection.Id, new TikTokAnalyticsRequest
        {
            AdvertiserId = "7012345678901234567", StartDate = new DateTime(2026, 11, 1), EndDate = new DateTime(2026, 11, 30)
        });

        // ParseQueryString decodes the query, so parameters are compared by name and value
        // regardless of their order or encoding.
        var query = HttpUtility.ParseQueryString(handler.Requested!.Query);
        Assert.Equal("7012345678901234567", query["advertiser_id"]);
        Assert.Equal("BASIC", query["report_type"]);
        Assert.Equal(1200, analytics.Impressions);
    }
}
