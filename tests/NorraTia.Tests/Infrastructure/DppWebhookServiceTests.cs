/*
 * Signs a page feed payload with HMAC-SHA256 under the configured Meta app secret and passes it
 * through the webhook service with the signature header. It reads the stored event back, then
 * repeats the call with a bad signature, which must be refused.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Dpp;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// An inbound Meta page webhook: its signature check and the event type it is recorded under.
/// </summary>
public class DppWebhookServiceTests
{
    [Fact]
    public async Task A_signed_feed_change_is_recorded_as_a_published_post_and_a_forged_one_is_refused()
    {
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Dpp:Meta:AppSecret"] = "s3cret" }).Build();
        var service = new DppWebhookService(context, null!, configuration, NullLogger<DppWebhookService>.Instance);
        // A feed change adding a post, which the test expects to be recorded as a published post.
        const string payload = """{"object":"page","entry":[{"id":"1234","changes":[{"field":"feed","value":{"item":"post","verb":"add"}}]}]}""";
        // The header value is sha256= followed by the lowercase hex HMAC of the UTF-8 payload,
        // keyed with the UTF-8 app secret.
        var signature = "sha256=" + Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes("s3cret"), Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();

        var result = await service.ProcessWebhookAsync(DppPlatform.FacebookPage, payload, new() { ["X-Hub-Signature-256"] = signature });

        Assert.True(result.Success, result.ErrorMessage);
        var recorded = await service.GetEventAsync(result.EventId!.Value);
        Assert.Equal(WebhookEventType.PostPublished, recorded!.EventType);

        // Same payload, but a one-byte digest that cannot match.
        var forged = await service.ProcessWebhookAsync(DppPlatform.FacebookPage, payload, new() { ["X-Hub-Signature-256"] = "sha256=00" });
        Assert.False(forged.Success);
    }
}
