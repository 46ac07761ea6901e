/*
 * Builds a compact three-part JWT license token. The header and claims are serialized to JSON and
 * base64url-encoded, then joined with a dot. The SHA-256 digest of that text goes to the key vault
 * client for signing. The returned signature is appended as the third part.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.RailCommand;

/// <summary>
/// Hand-rolled RS256 (RSASSA-PKCS1-v1_5 over SHA-256, per RFC 7518) JWT issuer for
/// RailCommand license tokens. Compact serialization with base64url-encoded
/// header.payload.signature. The signature is computed through
/// IRspkgKeyVaultClient.SignAsync.
/// </summary>
public sealed class LicenseTokenService : ILicenseTokenService
{
    private const string Issuer = "norratia";
    private const string Audience = "railcommand-desktop";

    private readonly IRspkgKeyVaultClient _keyVaultClient;

    public LicenseTokenService(IRspkgKeyVaultClient keyVaultClient)
    {
        _keyVaultClient = keyVaultClient;
    }

    public async Task<string> GenerateTokenAsync(LicenseTokenClaims claims, CancellationToken ct)
    {
        var header = new Dictionary<string, string>
        {
            ["alg"] = "RS256",
            ["typ"] = "JWT",
        };

        // The exp and iat claims are Unix seconds. jti is a fresh Guid on each call, so two tokens
        // with the same claims still differ.
        var payload = new Dictionary<string, object?>
        {
            ["sub"] = claims.OrganizationId.ToString(),
            ["isPaid"] = claims.IsPaid,
            ["tier"] = claims.Tier,
            ["exp"] = new DateTimeOffset(claims.ExpiresAtUtc).ToUnixTimeSeconds(),
            ["iat"] = new DateTimeOffset(claims.IssuedAtUtc).ToUnixTimeSeconds(),
            ["iss"] = Issuer,
            ["aud"] = Audience,
            ["jti"] = Guid.NewGuid().ToString(),
        };

        var headerJson = JsonSerializer.Serialize(header);
        var payloadJson = JsonSerializer.Serialize(payload);
        var headerB64 = Base64UrlEncode(Encoding.UTF8.GetBytes(headerJson));
        var payloadB64 = Base64UrlEncode(Encoding.UTF8.GetBytes(payloadJson));
        var signingInput = $"{headerB64}.{payloadB64}";

        // The client receives the digest, not the signing input, so hashing happens here and only
        // once.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(signingInput));
        var signature = await _keyVaultClient.SignAsync(digest, ct);
        var sigB64 = Base64UrlEncode(signature);

        return $"{signingInput}.{sigB64}";
    }

    /// <summary>
    /// Standard base64 is made URL-safe by dropping the padding and swapping characters. For
    /// example, bytes 0xFB 0xFF give "+/8=", which becomes "-_8".
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
