namespace NorraTia.Application.Interfaces;

// Resolves the user's relationship to a museum and the
// resulting permission flags. userId is nullable to support anonymous /
// public reads.
public interface IMuseumAccessGuard
{
    /// <summary>
    /// Pass a null userId for anonymous public reads; the result still carries permission flags for
    /// that case.
    /// </summary>
    Task<MuseumAccessResult> ResolveAsync(Guid museumId, Guid? userId, CancellationToken cancellationToken = default);
}
