/*
 * Reads and saves the interface preferences record; SaveInterfaceAsync returns a bool, so callers
 * learn whether the save succeeded.
 */
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>Workstation user preferences persisted in SQLite (offline-capable).</summary>
public interface IUserPreferencesCatalog
{
    Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default);

    Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default);
}
