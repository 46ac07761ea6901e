using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services.RailCommand;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// The RailCommand licence token: an RS256 JWT signed by the key client it is given (here a key
/// made for the test; no key ships).
/// </summary>
public class LicenseTokenServiceTests
{
    private sealed class TestKeyClient(RSA rsa) : IRspkgKeyVaultClient
    {
        public Task<byte[]> EncryptAsync(byte[] plaintext, CancellationToken ct) => throw new NotSupportedException();
        public Task<byte[]> SignAsync(byte[] digest, CancellationToken ct) =>
            Task.FromResult(rsa.SignHash(digest, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    }

    private static byte[] FromBase64Url(string s) =>
        Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

    [Fact]
    public async Task GenerateTokenAsync_signs_the_claims_so_the_public_key_verifies_them()
    {
        using var rsa = RSA.Create(2048);
        var organizationId = Guid.NewGuid();
        var expires = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);
        var service = new LicenseTokenService(new TestKeyClient(rsa));

        var token = await service.GenerateTokenAsync(new LicenseTokenClaims
        {
            OrganizationId = organizationId,
            IsPaid = true,
            Tier = "Club",
            IssuedAtUtc = expires.AddDays(-30),
            ExpiresAtUtc = expires,
        }, CancellationToken.None);

        var parts = token.Split('.');
        Assert.Equal(3, parts.Length);
        using var verifier = RSA.Create(rsa.ExportParameters(false));
        Assert.True(verifier.VerifyData(Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}"), FromBase64Url(parts[2]),
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        using var payload = JsonDocument.Parse(FromBase64Url(parts[1]));
        Assert.Equal(organizationId.ToString(), payload.RootElement.GetProperty("sub").GetString());
        Assert.Equal("Club", payload.RootElement.GetProperty("tier").GetString());
        Assert.Equal(new DateTimeOffset(expires).ToUnixTimeSeconds(), payload.RootElement.GetProperty("exp").GetInt64());
    }
}
