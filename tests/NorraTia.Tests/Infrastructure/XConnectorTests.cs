/*
 * Checks that XConnector.CreatePromotedTweetAsync posts to the promoted_tweets path under the ads
 * account named in the request and returns the id of the response's first data item. The
 * organization gets an X connection with unexpired credentials in an in-memory tenant context. One
 * handler is both the HTTP handler and the client factory for the connector and both OAuth
 * services.
 */
using System.Net;
using System.Text;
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
/// An X Ads call through the connector, X answered by the test's own handler.
/// </summary>
public class XConnectorTests
{
    private sealed class Handler : HttpMessageHandler, IHttpClientFactory
    {
        public string? Requested;

        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Method and full URI are recorded as one string so a single assertion checks both.
            // Only the last request is kept.
            Requested = $"{request.Method} {request.RequestUri}";
            // Every request gets one data item with id pt-9, which the connector is expected to
            // return.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("""{"data":[{"id":"pt-9"}]}""", Encoding.UTF8, "application/json")
            });
        }
    }

    [Fact]
    public async Task CreatePromotedTweetAsync_posts_under_the_ads_account()
    {
        var org = Guid.NewGuid();
        using var db = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), org).CreateDbContext();
        var connection = DppPlatformConnection.Create(org, DppPlatform.X);
        connection.SetCredentials("x-access", "x-refresh", DateTime.UtcNow.AddDays(1), "tweet.write", "user-1");
        db.DppPlatformConnections.Add(connection);
        await db.SaveChangesAsync();
        var handler = new Handler();
        var configuration = new ConfigurationBuilder().Build();
        var oauth = new DppOAuthService(db, new DppTokenExchangeService(handler, configuration, NullLogger<DppTokenExchangeService>.Instance),
            null!, handler, configuration, NullLogger<DppOAuthService>.Instance);
        var connector = new XConnector(db, handler, oauth, NullLogger<XConnector>.Instance);

        var id = await connector.CreatePromotedTweetAsync(connection.Id,
            new XPromotedAdRequest { AccountId = "18ce54d4x5t", CampaignId = "8wku2", LineItemId = "9f4a1", TweetId = "1166476031668015104" });

        Assert.Equal("pt-9", id);
        // The comparison is exact and includes no query string, so only the account id goes into
        // the URI. The campaign, line item and tweet ids must travel in the request body.
        Assert.Equal("POST https://ads-api.twitter.com/12/accounts/18ce54d4x5t/promoted_tweets", handler.Requested);
    }
}
