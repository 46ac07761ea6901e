/*
 * Declares async access to a key-value secret store. Single secrets can be read, written, deleted
 * or checked for existence by key. Every secret under a key prefix can be read at once as a
 * dictionary. Typed overloads get and set a value of a chosen type.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface ISecretManagerService
{
    Task<string> GetSecretAsync(string key, CancellationToken cancellationToken = default);
    Task SetSecretAsync(string key, string value, CancellationToken cancellationToken = default);
    Task DeleteSecretAsync(string key, CancellationToken cancellationToken = default);
    Task<bool> SecretExistsAsync(string key, CancellationToken cancellationToken = default);
    Task<System.Collections.Generic.Dictionary<string, string>> GetSecretsByPrefixAsync(string prefix, CancellationToken cancellationToken = default);
    /// <summary>
    /// The class constraint limits the typed overloads to reference types.
    /// </summary>
    Task<T> GetSecretAsync<T>(string key, CancellationToken cancellationToken = default) where T : class;
    Task SetSecretAsync<T>(string key, T value, CancellationToken cancellationToken = default) where T : class;
}
