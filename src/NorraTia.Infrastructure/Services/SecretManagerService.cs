/*
 * Builds one SecretClient in the constructor, which throws when the vault address isn't
 * configured. GetSecretAsync turns a not-found into null, and SecretExistsAsync, the typed read
 * and the prefix listing all build on that. The prefix listing reads the properties of every
 * secret in the vault and fetches each enabled match with its own call.
 */
using System.Text.Json;
using Azure;
using Azure.Identity;
using Azure.Security.KeyVault.Secrets;
using Microsoft.Extensions.Configuration;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// <see cref="ISecretManagerService"/> over Azure Key Vault (vault address from
/// <c>Azure:KeyVault:Uri</c>, signed in with the default Azure credential). A missing secret reads
/// as null; typed secrets are stored as JSON.
/// </summary>
public class SecretManagerService : ISecretManagerService
{
    private readonly SecretClient _client;

    public SecretManagerService(IConfiguration configuration)
    {
        var vaultUri = configuration["Azure:KeyVault:Uri"]
            ?? throw new InvalidOperationException("Azure:KeyVault:Uri not configured");
        _client = new SecretClient(new Uri(vaultUri), new DefaultAzureCredential());
    }

    public async Task<string> GetSecretAsync(string key, CancellationToken cancellationToken = default)
    {
        try
        {
            // The first Value unwraps the response; the second is the secret's string.
            return (await _client.GetSecretAsync(key, cancellationToken: cancellationToken)).Value.Value;
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return null!;
        }
    }

    public Task SetSecretAsync(string key, string value, CancellationToken cancellationToken = default) =>
        _client.SetSecretAsync(key, value, cancellationToken);

    /// <summary>
    /// Awaits only the start of the delete operation, not its completion.
    /// </summary>
    public async Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default) =>
        await _client.StartDeleteSecretAsync(key, cancellationToken);

    /// <summary>
    /// Existence is checked by reading the whole value.
    /// </summary>
    public async Task<bool> SecretExistsAsync(string key, CancellationToken cancellationToken = default) =>
        await GetSecretAsync(key, cancellationToken) is not null;

    public async Task<Dictionary<string, string>> GetSecretsByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
    {
        var secrets = new Dictionary<string, string>();
        await foreach (var properties in _client.GetPropertiesOfSecretsAsync(cancellationToken))
        {
            // Enabled is nullable, so an unknown state counts as disabled. The prefix test is
            // case-sensitive, and an empty prefix matches every name.
            if (properties.Enabled == true && properties.Name.StartsWith(prefix, StringComparison.Ordinal))
                secrets[properties.Name] = await GetSecretAsync(properties.Name, cancellationToken);
        }
        return secrets;
    }

    public async Task<T> GetSecretAsync<T>(string key, CancellationToken cancellationToken = default) where T : class
    {
        var json = await GetSecretAsync(key, cancellationToken);
        // A missing secret gives null instead of being passed to Deserialize.
        return json is null ? null! : JsonSerializer.Deserialize<T>(json)!;
    }

    public Task SetSecretAsync<T>(string key, T value, CancellationToken cancellationToken = default) where T : class =>
        SetSecretAsync(key, JsonSerializer.Serialize(value), cancellationToken);
}
