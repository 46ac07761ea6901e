namespace NorraTia.App.Desktop.Backend;

/// <summary>
/// Keeps the signed-in session (a JSON payload) across launches.
/// </summary>
public interface ITokenStore
{
    Task SaveAsync(string payload, CancellationToken cancellationToken = default);

    /// <summary>The saved payload, or null when there is none.</summary>
    Task<string?> LoadAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);
}
