/*
 * Builds the token-signing key and the matching validation rules once per instance, then returns
 * the same objects on every later call. Either public getter falls through to a locked
 * initialiser. The initialiser picks RSA-SHA256 or HMAC-SHA512 from configuration and resolves the
 * key from configuration, Azure Key Vault or a development fallback. The validation parameters
 * reuse the signing key, so tokens are checked with the key that signed them.
 */
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using System.Security.Cryptography;
using System.Text;

namespace NorraTia.Infrastructure.Security;

/// <summary>
/// Supplies JWT signing credentials and token validation parameters.
/// </summary>
public sealed class JwtSigningKeyProvider : IJwtSigningKeyProvider
{
    /// <summary>
    /// The Key Vault secret name read for both the current and the legacy symmetric-secret
    /// settings, never for the RSA key.
    /// </summary>
    private const string KeyVaultSecretName = "jwt-signing-key";
    private const string LegacySecretSetting = "JwtSettings:SecretKey";
    private const string SecretSetting = "Jwt:Secret";
    private readonly IConfiguration _configuration;
    private readonly SecretClient? _secretClient;
    private readonly IHostEnvironment _environment;
    private readonly ILogger<JwtSigningKeyProvider> _logger;
    /// <summary>
    /// A capacity of one makes initialisation single-entry; a semaphore is used because a lock
    /// statement cannot span the awaits inside it.
    /// </summary>
    private readonly SemaphoreSlim _initialisationLock = new(1, 1);

    private SigningCredentials? _signingCredentials;
    private TokenValidationParameters? _validationParameters;

    public JwtSigningKeyProvider(
        IConfiguration configuration,
        IHostEnvironment environment,
        ILogger<JwtSigningKeyProvider> logger,
        SecretClient? secretClient = null)
    {
        _configuration = configuration;
        _environment = environment;
        _logger = logger;
        _secretClient = secretClient;
    }

    public async Task<SigningCredentials> GetSigningCredentialsAsync()
    {
        // This fast path skips the lock once setup is done; the null-forgiving return below relies
        // on EnsureInitialisedAsync either assigning the field or throwing.
        if (_signingCredentials is not null)
            return _signingCredentials;

        await EnsureInitialisedAsync();
        return _signingCredentials!;
    }

    public async Task<TokenValidationParameters> GetValidationParametersAsync()
    {
        if (_validationParameters is not null)
            return _validationParameters;

        await EnsureInitialisedAsync();
        return _validationParameters!;
    }

    private async Task EnsureInitialisedAsync()
    {
        // Double-checked locking: the unlocked test avoids the semaphore after startup, and the
        // repeat test inside it stops a waiting caller from rebuilding keys another caller just
        // created.
        if (_signingCredentials is not null && _validationParameters is not null)
            return;

        await _initialisationLock.WaitAsync();
        try
        {
            if (_signingCredentials is not null && _validationParameters is not null)
                return;

            var issuer = _configuration["Jwt:Issuer"] ?? "https://auth.example";
            var audience = _configuration["Jwt:Audience"] ?? "norratia-api";

            if (IsRsaEnabled())
            {
                var rsaKey = await ResolveRsaKeyAsync();
                _signingCredentials = new SigningCredentials(rsaKey, SecurityAlgorithms.RsaSha256);
            }
            else
            {
                var symmetricKey = await ResolveSymmetricKeyAsync();
                _signingCredentials = new SigningCredentials(symmetricKey, SecurityAlgorithms.HmacSha512);
            }

            // A ClockSkew of zero rejects a token the moment its expiry passes, with no grace
            // period.
            _validationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidIssuer = issuer,
                ValidAudience = audience,
                IssuerSigningKey = _signingCredentials.Key,
                ClockSkew = TimeSpan.Zero
            };
        }
        finally
        {
            // Released in finally so a failed key resolution does not block later callers; the
            // fields stay null and the next call retries.
            _initialisationLock.Release();
        }
    }

    /// <summary>
    /// Only a case-insensitive "true" enables RSA; a missing or other value selects the symmetric
    /// path.
    /// </summary>
    private bool IsRsaEnabled()
        => string.Equals(_configuration["Jwt:UseRsa"], "true", StringComparison.OrdinalIgnoreCase);

    private async Task<SecurityKey> ResolveRsaKeyAsync()
    {
        // The PEM key comes from configuration only; TryResolveSecretAsync consults Key Vault just
        // for the two symmetric-secret keys.
        var privateKey = await TryResolveSecretAsync("Jwt:RsaPrivateKey");
        if (!string.IsNullOrWhiteSpace(privateKey))
        {
            var rsa = RSA.Create();
            rsa.ImportFromPem(privateKey.ToCharArray());
            return new RsaSecurityKey(rsa);
        }

        if (_environment.IsDevelopment())
        {
            _logger.LogWarning("Jwt:UseRsa is enabled but no private key was configured; generating a transient development key.");
            // This key lives only in this process, so tokens signed before a restart fail
            // validation after it.
            return new RsaSecurityKey(RSA.Create(2048));
        }

        throw new InvalidOperationException("Jwt:UseRsa is enabled but no RSA private key was supplied.");
    }

    private const string DevJwtSecret = "DEV-JWT-SECRET-PLACEHOLDER-CHANGEME";

    private async Task<SecurityKey> ResolveSymmetricKeyAsync()
    {
        // The legacy setting is tried only when the first lookup returns null.
        // TryResolveSecretAsync turns blank values into null so that ?? falls through, and Key
        // Vault may be queried once per lookup.
        var secret = await TryResolveSecretAsync(SecretSetting) ?? await TryResolveSecretAsync(LegacySecretSetting);

        if (string.IsNullOrWhiteSpace(secret))
        {
            if (_environment.IsDevelopment())
            {
                secret = DevJwtSecret;
                _logger.LogWarning("Jwt:Secret was not configured; using a built-in development secret. Configure a strong secret for non-development environments.");
            }
            else
            {
                throw new InvalidOperationException("JWT signing secret is not configured. Provide Jwt:Secret or store 'jwt-signing-key' in Key Vault.");
            }
        }

        // The key bytes are the UTF-8 encoding of the secret, so changing the secret invalidates
        // every token signed with the old one.
        return new SymmetricSecurityKey(Encoding.UTF8.GetBytes(secret));
    }

    /// <summary>
    /// Reads a secret from IConfiguration; the JWT signing secret falls back to Key Vault when configured.
    /// </summary>
    private async Task<string?> TryResolveSecretAsync(string configurationKey)
    {
        if (configurationKey == SecretSetting || configurationKey == LegacySecretSetting)
        {
            var settingsValue = _configuration[configurationKey];
            if (!string.IsNullOrWhiteSpace(settingsValue))
                return settingsValue;

            if (_secretClient is not null)
            {
                try
                {
                    // A Key Vault error is logged and swallowed, so the caller gets null and
                    // chooses between the development secret and throwing.
                    var secret = await _secretClient.GetSecretAsync(KeyVaultSecretName);
                    if (!string.IsNullOrWhiteSpace(secret.Value.Value))
                    {
                        _logger.LogDebug("Loaded JWT signing key from Key Vault secret '{SecretName}'.", KeyVaultSecretName);
                        return secret.Value.Value;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to load JWT signing key '{SecretName}' from Key Vault; falling back to configuration.", KeyVaultSecretName);
                }
            }

            return null;
        }

        var value = _configuration[configurationKey];

        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
