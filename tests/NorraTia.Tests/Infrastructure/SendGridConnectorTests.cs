/*
 * Checks that SendGridConnector takes the organization's stored SendGrid key, decrypts it and
 * sends it as a bearer token. The key is encrypted with an ephemeral data-protection provider and
 * saved in the organization's DppConfiguration. The handler is also the IHttpClientFactory, so
 * every client the connector creates routes to it and it records the Authorization header.
 */
using System.Net;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.DTOs.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.Dpp.Platforms;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// A SendGrid send through the connector, SendGrid answered by the test's own handler.
/// </summary>
public class SendGridConnectorTests
{
    private sealed class Handler : HttpMessageHandler, IHttpClientFactory
    {
        public string? Authorization;

        /// <summary>
        /// With disposeHandler false, the shared handler outlives any client the connector
        /// disposes, so Authorization can still be read after the send.
        /// </summary>
        public HttpClient CreateClient(string name) => new(this, disposeHandler: false);

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Authorization = request.Headers.Authorization?.ToString();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Accepted));
        }
    }

    [Fact]
    public async Task SendEmailAsync_authenticates_with_the_tenants_stored_key()
    {
        var org = Guid.NewGuid();
        var encryption = new EncryptionService(new EphemeralDataProtectionProvider());
        using var db = new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase(), org).CreateDbContext();
        var config = DppConfiguration.Create(org);
        config.UpdateSendGridCredentials(encryption.Encrypt("SG.club-key"));
        db.DppConfigurations.Add(config);
        await db.SaveChangesAsync();
        var handler = new Handler();
        // The configuration is empty and holds no SendGrid key, so the expected key can only come
        // from the decrypted database record.
        var connector = new SendGridConnector(db, new ConfigurationBuilder().Build(), handler, encryption, NullLogger<SendGridConnector>.Instance);

        await connector.SendEmailAsync(new SendGridEmailRequest { FromEmail = "club@example.org", ToEmail = "ann@example.org", Subject = "Op session", PlainTextContent = "Friday 7pm" });

        // The header must carry the plaintext key, not the encrypted form stored in the
        // configuration.
        Assert.Equal("Bearer SG.club-key", handler.Authorization);
    }
}
