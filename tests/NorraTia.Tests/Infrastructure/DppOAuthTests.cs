/*
 * Exercises Pinterest token handling in the DPP services over an EF in-memory tenant database and
 * a fake HTTP handler that logs each request as one line of method, URI, Authorization header and
 * body. Each test seeds one connection with old tokens and a chosen expiry. It then drives one of
 * three paths: the refresh command handlers, the OAuth service's authorization URL and code
 * exchange, or a social post publish that must renew the token before pinning. Assertions compare
 * the stored connection row with the exact request lines the handler logged.
 */
using System.Net;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Commands.Dpp.Platform;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Dpp;
using NorraTia.Infrastructure.Services.Dpp.Business;
using NorraTia.Infrastructure.Services.Dpp.Core;
using NorraTia.Infrastructure.Services.Dpp.Platforms;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// DPP platform tokens: the refresh commands through the token endpoint client, and a Pinterest
/// publish whose expiring token the OAuth service renews first. The platforms are answered by the
/// test's own handler.
/// </summary>
public class DppOAuthTests
{
    private static readonly Guid Org = Guid.NewGuid();
    /// <summary>
    /// Also a case label in the publish test's URI switch, so it must equal the requested token URI
    /// exactly.
    /// </summary>
    private const string TokenUrl = "https://api.pinterest.com/v5/oauth/token";

    /// <summary>
    /// Doubles as the client factory, so each service under test sends through this handler; the
    /// delegate gets the request and its body and picks the status and JSON to answer with.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, string, (HttpStatusCode, string)> answer) : HttpMessageHandler, IHttpClientFactory
    {
        public readonly List<string> Requested = [];

        /// <summary>
        /// disposeHandler: false keeps this handler and its request log alive when a service
        /// disposes the client it was given.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before answering so both the log and the delegate see it; a request
            // without content logs an empty body.
            var body = request.Content is null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
            // Logged before the delegate runs, so a call whose delegate throws still leaves a
            // line.
            Requested.Add($"{request.Method} {request.RequestUri} {request.Headers.Authorization} {body}");
            var (status, json) = answer(request, body);
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Reports the one tenant it was built with; set and clear do nothing, so the tenant cannot
    /// change mid-test.
    /// </summary>
    private sealed class FixedTenant(Guid tenantId) : ITenantService
    {
        public Guid? CurrentTenantId => tenantId;
        public Guid GetCurrentTenantId() => tenantId;
        public void SetCurrentTenant(Guid id) { }
        public void ClearCurrentTenant() { }
    }

    /// <summary>
    /// With credentials false the collection is empty, so the Pinterest token URL, client id and
    /// secret are all absent.
    /// </summary>
    private static IConfiguration Configured(bool credentials = true) => new ConfigurationBuilder().AddInMemoryCollection(credentials
        ? new Dictionary<string, string?>
        {
            ["Dpp:Pinterest:TokenUrl"] = TokenUrl,
            ["Dpp:Pinterest:ClientId"] = "client-id",
            ["Dpp:Pinterest:ClientSecret"] = "client-secret"
        }
        : []).Build();

    /// <summary>
    /// Each call gets its own named in-memory database, so tests share no rows; the connection
    /// starts with old tokens, two scopes and board-42, which the publish test expects as the pin's
    /// board.
    /// </summary>
    private static (TenantDbContext Context, DppPlatformConnection Connection) Seed(DateTime expiresAt)
    {
        var context = new InMemoryTenantContexts(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options, Org)
            .CreateDbContext();
        var connection = DppPlatformConnection.Create(Org, DppPlatform.Pinterest);
        connection.SetCredentials("old-access", "old-refresh", expiresAt, "boards:read pins:write", "board-42");
        context.DppPlatformConnections.Add(connection);
        context.SaveChanges();
        return (context, connection);
    }

    /// <summary>
    /// Wires the by-connection refresh handler to a token exchange service that sends through the
    /// given fake handler.
    /// </summary>
    private static RefreshDppConnectionTokenCommandHandler RefreshHandler(TenantDbContext context, Handler handler, bool credentials = true) =>
        new(context, new FixedTenant(Org), new DppTokenExchangeService(handler, Configured(credentials), NullLogger<DppTokenExchangeService>.Instance),
            NullLogger<RefreshDppConnectionTokenCommandHandler>.Instance);

    [Fact]
    public async Task RefreshConnectionToken_stores_the_new_access_token_expiry_and_rotated_refresh_token()
    {
        var (context, connection) = Seed(DateTime.UtcNow.AddMinutes(-1));
        // expires_in 2592000 seconds is 30 days; the returned refresh token is expected to replace
        // the old one.
        var handler = new Handler((_, _) => (HttpStatusCode.OK, """{"access_token":"new-access","refresh_token":"new-refresh","expires_in":2592000,"token_type":"bearer","scope":"boards:read,pins:write"}"""));

        var result = await RefreshHandler(context, handler).HandleAsync(new RefreshDppConnectionTokenCommand { ConnectionId = connection.Id });

        Assert.True(result.Success);
        var stored = await context.DppPlatformConnections.AsNoTracking().SingleAsync();
        Assert.Equal(("new-access", "new-refresh", ConnectionStatus.Connected), (stored.AccessToken, stored.RefreshToken, stored.Status));
        // Thirty days from now, with a tenth of a day of slack below for the time the test took.
        Assert.InRange(stored.TokenExpiresAt!.Value, DateTime.UtcNow.AddDays(29.9), DateTime.UtcNow.AddDays(30));
        var request = Assert.Single(handler.Requested);
        // Exactly one request: client id and secret joined by a colon and Base64-encoded as Basic
        // auth, with a form body sending the old refresh token.
        Assert.Equal($"POST {TokenUrl} Basic {Convert.ToBase64String(Encoding.UTF8.GetBytes("client-id:client-secret"))} grant_type=refresh_token&refresh_token=old-refresh", request);
    }

    [Fact]
    public async Task A_refused_refresh_marks_the_connection_expired_and_without_credentials_nothing_is_sent()
    {
        var (context, connection) = Seed(DateTime.UtcNow.AddMinutes(-1));
        // A 400 with invalid_grant; its error_description is expected as both the command's error
        // and the stored sync error.
        var refusing = new Handler((_, _) => (HttpStatusCode.BadRequest, """{"error":"invalid_grant","error_description":"Refresh token has been revoked"}"""));
        // Any request through this handler throws and, being logged first, would also fail the
        // empty check below.
        var unconfigured = new Handler((_, _) => throw new InvalidOperationException("no call expected"));

        var refused = await RefreshHandler(context, refusing).HandleAsync(new RefreshDppConnectionTokenCommand { ConnectionId = connection.Id });
        var byPlatform = await new RefreshDppPlatformTokenCommandHandler(context, new FixedTenant(Org),
                new DppTokenExchangeService(unconfigured, Configured(credentials: false), NullLogger<DppTokenExchangeService>.Instance),
                NullLogger<RefreshDppPlatformTokenCommandHandler>.Instance)
            .HandleAsync(new RefreshDppPlatformTokenCommand { Platform = DppPlatform.Pinterest });

        Assert.Equal((false, "Refresh token has been revoked"), (refused.Success, refused.ErrorMessage));
        var stored = await context.DppPlatformConnections.AsNoTracking().SingleAsync();
        // The connection is marked expired but keeps its old access token.
        Assert.Equal((ConnectionStatus.Expired, "old-access", "Refresh token has been revoked"), (stored.Status, stored.AccessToken, stored.LastSyncError));
        Assert.Equal((false, "OAuth client credentials for Pinterest are not configured"), (byPlatform.Success, byPlatform.ErrorMessage));
        // Since the handler logs before answering, an empty log proves no request was sent at all.
        Assert.Empty(unconfigured.Requested);
    }

    [Fact]
    public async Task Connecting_exchanges_the_code_onto_the_organizations_connection_and_refuses_without_a_configured_client()
    {
        var (context, connection) = Seed(DateTime.UtcNow.AddMinutes(-1));
        // Marked expired so the code exchange must bring the existing row back to Connected.
        connection.MarkExpired();
        context.SaveChanges();
        var handler = new Handler((_, _) => (HttpStatusCode.OK, """{"access_token":"granted","refresh_token":"granted-refresh","expires_in":3600,"scope":"pins:read pins:write"}"""));
        // Adds the authorization page URL and comma-separated scopes that the refresh tests do not
        // need.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Dpp:Pinterest:TokenUrl"] = TokenUrl,
            ["Dpp:Pinterest:ClientId"] = "client-id",
            ["Dpp:Pinterest:ClientSecret"] = "client-secret",
            ["Dpp:Pinterest:AuthorizationUrl"] = "https://www.pinterest.com/oauth/",
            ["Dpp:Pinterest:Scopes"] = "pins:read,pins:write"
        }).Build();
        // A new service per call over the same context and fake handler, so the handler's log
        // collects the requests of all of them.
        DppOAuthService Service(IConfiguration settings) => new(context, new DppTokenExchangeService(handler, settings, NullLogger<DppTokenExchangeService>.Instance),
            null!, handler, settings, NullLogger<DppOAuthService>.Instance);

        var url = Service(configuration).GetAuthorizationUrl(DppPlatform.Pinterest, Org, "https://app.local/callback", "csrf-1");
        var connected = await Service(configuration).ExchangeCodeAsync(DppPlatform.Pinterest, "code-7", Org, "https://app.local/callback");

        // Parameters in this order, each value URL-encoded: the callback's colon and slashes and
        // the scopes' colon and comma are escaped.
        Assert.Equal("https://www.pinterest.com/oauth/?client_id=client-id&redirect_uri=https%3A%2F%2Fapp.local%2Fcallback&response_type=code&state=csrf-1&scope=pins%3Aread%2Cpins%3Awrite", url);
        // Same id as the seeded row, so the code lands on the organization's existing connection;
        // the stored scopes are the space-separated ones the token endpoint returned, not the
        // configured ones.
        Assert.Equal((connection.Id, ConnectionStatus.Connected, "granted", "pins:read pins:write"), (connected.Id, connected.Status, connected.AccessToken, connected.Scopes));
        // The only request so far is the authorization-code grant carrying the code and the same
        // redirect URI.
        Assert.EndsWith("grant_type=authorization_code&code=code-7&redirect_uri=https%3A%2F%2Fapp.local%2Fcallback", Assert.Single(handler.Requested));
        Assert.True(await Service(configuration).IsConnectedAsync(DppPlatform.Pinterest, Org));

        var unconfigured = Service(Configured(credentials: false));
        Assert.Throws<InvalidOperationException>(() => unconfigured.GetAuthorizationUrl(DppPlatform.Pinterest, Org, "https://app.local/callback"));
        // This overload takes the organization first and reports refusal in its result instead of
        // throwing.
        var refused = await unconfigured.ExchangeCodeAsync(Org, DppPlatform.Pinterest, "code-8", "https://app.local/callback");
        Assert.Equal((false, "OAuth client credentials for Pinterest are not configured"), (refused.Success, refused.ErrorMessage));
        // Still the one request from the successful exchange, so the refused one sent nothing.
        Assert.Single(handler.Requested);
    }

    [Fact]
    public async Task Publishing_to_pinterest_renews_an_expiring_token_and_pins_to_the_connection_board()
    {
        // The token expires in two minutes, close enough that publishing is expected to renew it
        // first.
        var (context, connection) = Seed(DateTime.UtcNow.AddMinutes(2));
        // Answers by exact URI: the token URL with a new access token but no refresh token, the
        // pins endpoint with 201 and a pin id, anything else with 404.
        var handler = new Handler((request, _) => request.RequestUri!.ToString() switch
        {
            TokenUrl => (HttpStatusCode.OK, """{"access_token":"fresh-access","expires_in":2592000}"""),
            "https://api.pinterest.com/v5/pins" => (HttpStatusCode.Created, """{"id":"813744226420795884","board_id":"board-42"}"""),
            _ => (HttpStatusCode.NotFound, "{}")
        });
        var configuration = Configured();
        var oauth = new DppOAuthService(context, new DppTokenExchangeService(handler, configuration, NullLogger<DppTokenExchangeService>.Instance),
            null!, handler, configuration, NullLogger<DppOAuthService>.Instance);
        // Only the Pinterest connector is supplied, built on the OAuth service above so its tokens
        // come through it.
        var social = new DppSocialService(context, null!, null!, null!, null!, null!, null!,
            new PinterestConnector(handler, oauth, NullLogger<PinterestConnector>.Instance), null!, NullLogger<DppSocialService>.Instance);

        var post = await social.CreatePostAsync(new CreateSocialPostDto
        {
            OrganizationId = Org,
            Platform = DppPlatform.Pinterest,
            Title = "Big Boy 4014 at Cheyenne",
            Content = "Our HO Big Boy on the club layout",
            LinkUrl = "https://example.org/big-boy"
        });
        await social.PublishNowAsync(post.Id);

        var published = await social.GetByIdAsync(post.Id);
        // The post's platform entry takes the pin id from the pins response as its external id.
        Assert.Equal((DppPostStatus.Published, "813744226420795884"), (published.Status, published.Platforms.Single().ExternalPostId));
        // The renewed token is saved on the connection, not only used for the call.
        Assert.Equal("fresh-access", (await context.DppPlatformConnections.AsNoTracking().SingleAsync()).AccessToken);
        // The second logged request, after the token refresh: the pin goes out with the fresh
        // bearer token, the connection's board, and the post's title, content as description and
        // link URL.
        Assert.Equal(
            """POST https://api.pinterest.com/v5/pins Bearer fresh-access {"board_id":"board-42","title":"Big Boy 4014 at Cheyenne","description":"Our HO Big Boy on the club layout","link":"https://example.org/big-boy"}""",
            handler.Requested[1]);
    }
}
