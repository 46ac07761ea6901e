/*
 * Generates an API key for a fresh desktop-service registration on an EF InMemory tenant context.
 * It then validates the returned plaintext key on the same service, and the key must resolve back
 * to that registration with the same id and key prefix.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;

namespace NorraTia.Tests.Infrastructure;

public class DesktopServiceAuthServiceTests
{
    [Fact]
    public async Task The_key_generated_for_a_desktop_service_validates_to_its_registration()
    {
        var options = InMemoryTenantContexts.NewDatabase();
        using var context = new TenantDbContext(options);
        var service = new DesktopServiceAuthService(context, NullLogger<DesktopServiceAuthService>.Instance);

        var generated = await service.GenerateApiKeyAsync(Guid.NewGuid(), Guid.NewGuid(), "Basement bridge");
        var registration = await service.ValidateApiKeyAsync(generated.ApiKey);

        Assert.NotNull(registration);
        Assert.Equal(generated.RegistrationId, registration.Id);
        Assert.Equal(generated.KeyPrefix, registration.ApiKeyPrefix);
    }
}
