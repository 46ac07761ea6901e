/*
 * Loads and saves the operator's interface preferences by dispatching one query and one command.
 * It copies the four settings field by field between the view record and the application types.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Commands.UserPreferences;
using NorraTia.Application.Queries.UserPreferences;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>Desktop <see cref="IUserPreferencesCatalog"/> — wraps the UserPreferences command/query for this operator.</summary>
internal sealed class DesktopUserPreferencesCatalog : IUserPreferencesCatalog
{
    private readonly IDispatcher _dispatcher;
    public DesktopUserPreferencesCatalog(IDispatcher dispatcher) => _dispatcher = dispatcher;

    public async Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.QueryAsync(new GetInterfacePreferencesQuery(), cancellationToken);
        // The query result is used with no success check, and its four values are copied
        // positionally, so the constructor's parameter order must match.
        return new InterfacePreferences(result.InterfaceStyle, result.PhosphorColor, result.CrtEffects, result.UppercaseMode);
    }

    public async Task<bool> SaveInterfaceAsync(InterfacePreferences preferences, CancellationToken cancellationToken = default)
    {
        var result = await _dispatcher.SendAsync(new SaveInterfacePreferencesCommand(
            preferences.InterfaceStyle, preferences.PhosphorColor, preferences.CrtEffects, preferences.UppercaseMode), cancellationToken);
        // Only the success flag is returned, and any error detail from the command is dropped.
        return result.Success;
    }
}
