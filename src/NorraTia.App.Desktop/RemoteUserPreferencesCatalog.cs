/*
 * Reads and writes the signed-in user's interface preferences through the backend's preferences
 * endpoint. GetInterfaceAsync never throws to its caller: being signed out, a non-success status,
 * a null body or any exception all yield the default preferences. SaveInterfaceAsync sends the
 * four preference values as a JSON body by PUT and reports the same kinds of problems as false.
 * The backend client is the only shared state, and its sign-in flag is checked before every
 * request.
 */
using System.Net.Http.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;


namespace NorraTia.App.Desktop.Hosting;


/// <summary>
/// Desktop implementation of <see cref="IUserPreferencesCatalog"/> that pulls
/// the signed-in user's UI-style prefs from the hosted backend, falling back
/// to <see cref="InterfacePreferences.Default"/> whenever they can't be read.
/// </summary>
internal sealed class RemoteUserPreferencesCatalog : IUserPreferencesCatalog
{
    private readonly BackendClient _backend;

    public RemoteUserPreferencesCatalog(BackendClient backend) => _backend = backend;

    public async Task<InterfacePreferences> GetInterfaceAsync(CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return InterfacePreferences.Default;
        try
        {
            using var response = await _backend.GetAsync(
                "/api/rc/preferences", cancellationToken);
            // Every non-success status is handled alike; for example both a 401 and a 500 produce
            // the default rather than an error.
            if (!response.IsSuccessStatusCode) return InterfacePreferences.Default;

            var payload = await response.Content.ReadFromJsonAsync<PreferencesResponse>(
                BackendClient.JsonOptions, cancellationToken);
            // Only a null body falls back to the default. The Found flag plays no part here, so
            // any body that deserializes becomes preferences built from its four values.
            return payload is null
                ? InterfacePreferences.Default
                : new InterfacePreferences(
                    payload.InterfaceStyle,
                    payload.PhosphorColor,
                    payload.CrtEffects,
                    payload.UppercaseMode);
        }
        catch
        {
            return InterfacePreferences.Default;
        }
    }

    public async Task<bool> SaveInterfaceAsync(
        InterfacePreferences preferences, CancellationToken cancellationToken = default)
    {
        if (!_backend.IsSignedIn) return false;
        try
        {
            // The serialized JSON property names come straight from these anonymous member names.
            var request = new
            {
                interfaceStyle = preferences.InterfaceStyle,
                phosphorColor = preferences.PhosphorColor,
                crtEffects = preferences.CrtEffects,
                uppercaseMode = preferences.UppercaseMode,
            };

            using var response = await _backend.PutAsync(
                "/api/rc/preferences", request, cancellationToken);
            // Success means a 2xx status alone; the response body is never read.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    private sealed class PreferencesResponse
    {
        public bool Found { get; set; }
        public InterfaceStyle InterfaceStyle { get; set; }
        public TerminalPhosphorColor PhosphorColor { get; set; }
        public bool CrtEffects { get; set; }
        public bool UppercaseMode { get; set; }
    }
}
