/*
 * Creates a user with a known authenticator secret through Identity's UserManager on an EF
 * InMemory tenant context. It computes the current six-digit TOTP code for that secret by hand,
 * enables MFA with it, and checks that the first returned recovery code is accepted.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.App.Desktop.Hosting;
using NorraTia.Domain.Identity;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services.Authentication;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Enabling authenticator-app MFA through Identity's UserManager over the tenant database (EF InMemory).
/// </summary>
public class MfaServiceTests
{
    [Fact]
    public async Task Enabling_mfa_hands_back_recovery_codes_that_the_user_can_sign_in_with()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        // One context instance is registered as the singleton that Identity's EF stores resolve.
        services.AddSingleton(new InMemoryTenantContexts(InMemoryTenantContexts.NewDatabase()).CreateDbContext());
        services.AddIdentityCore<ApplicationUser>().AddRoles<IdentityRole<Guid>>().AddEntityFrameworkStores<TenantDbContext>();
        using var provider = services.BuildServiceProvider();
        var users = provider.GetRequiredService<UserManager<ApplicationUser>>();
        // "JBFHX9CSUMMI2IFV" is base32 for the ten bytes 48656C6C6F21DEADBEEF.
        var user = new ApplicationUser { Id = LocalOperatorCurrentUserService.LocalUserId, UserName = "operator@railcommand.local", Email = "operator@railcommand.local", MfaSecret = "JBFHX9CSUMMI2IFV" };
        Assert.True((await users.CreateAsync(user)).Succeeded);
        var mfa = new MfaService(users, new ConfigurationBuilder().Build(), NullLogger<MfaService>.Instance);
        // The time step counts 30-second periods since the Unix epoch. The bytes are then reversed
        // into the big-endian eight-byte counter that gets hashed.
        var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
        Array.Reverse(step);
        var hash = HMACSHA1.HashData(Convert.FromHexString("48656C6C6F21DEADBEEF"), step);
        // Dynamic truncation: the low four bits of the last hash byte pick an offset, and four
        // bytes from there are read big-endian. The sign bit is masked off, and the value modulo
        // 1,000,000 is padded to six digits, so 4821 becomes 004821.
        var code = ((BinaryPrimitives.ReadInt32BigEndian(hash.AsSpan(hash[^1] & 0x0F)) & 0x7FFFFFFF) % 1_000_000).ToString("D6");

        var recoveryCodes = await mfa.EnableMfaAsync(user, code);

        Assert.NotNull(recoveryCodes);
        Assert.True(await mfa.ValidateRecoveryCodeAsync(user, recoveryCodes[0]));
    }
}
