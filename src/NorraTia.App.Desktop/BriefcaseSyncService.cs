/*
 * Lists the backend's layouts, downloads a layout's .rspkg package into a local folder, and
 * uploads it back as an offline session. Each call asks BackendClient for an access token and
 * sends it as a Bearer header to a path under BaseUrl. A missing URL or token ends the call early
 * with an empty list or a failed result rather than an exception. Pull and push use the same file
 * name, layout-{id}.rspkg under the packages directory, so a push needs an earlier pull of that
 * layout. After a successful push the file gets a .pushed suffix, so pushing again needs a fresh
 * pull.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.App.Desktop.Backend;
using NorraTia.App.Services;
using NorraTia.Application.DTOs.RailCommand;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The live briefcase pull/push (<see cref="IBriefcaseSyncService"/>). Uses the operator's stored
/// sign-in (<see cref="BackendClient.GetValidAccessTokenAsync"/>). Pull lands a .rspkg in the packages
/// directory and returns its path; push POSTs the local .rspkg to the offline-session import and
/// reports how many changes merged.
/// </summary>
internal sealed class BriefcaseSyncService : IBriefcaseSyncService
{
    /// <summary>
    /// Web defaults match JSON property names without regard to case, so camelCase fields bind to
    /// the PascalCase members of ImportResultDto and RcLayoutDto.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly BackendClient _backend;
    private readonly string _packagesDir;

    public BriefcaseSyncService(BackendClient backend, string? packagesDir = null)
    {
        _backend = backend;
        // With no directory given, packages go to RailCommand/packages under the per-user local
        // application data folder.
        _packagesDir = packagesDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RailCommand", "packages");
    }

    public string PackagesDirectory => _packagesDir;

    /// <summary>
    /// This only checks configuration and the sign-in flag; the token fetch inside each call can
    /// still yield null, so every method checks again.
    /// </summary>
    public bool CanSync => _backend.BaseUrl is not null && _backend.IsSignedIn;

    public async Task<IReadOnlyList<BriefcaseLayout>> ListLayoutsAsync(CancellationToken cancellationToken = default)
    {
        var token = await _backend.GetValidAccessTokenAsync(cancellationToken);
        // A null token and a missing base URL both give an empty list, the same result as an
        // account with no layouts.
        if (token is null || _backend.BaseUrl is null)
        {
            return [];
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _backend.BaseUrl + "/api/rc/layouts");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await _backend.Http.SendAsync(request, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                return [];
            }

            // A body of JSON null also ends as an empty list.
            var dtos = await response.Content.ReadFromJsonAsync<List<RcLayoutDto>>(Json, cancellationToken);
            if (dtos is null)
            {
                return [];
            }

            var result = new List<BriefcaseLayout>(dtos.Count);
            foreach (var d in dtos)
            {
                // Only Id, Name and Scale are carried into the briefcase layout.
                result.Add(new BriefcaseLayout(d.Id, d.Name, d.Scale));
            }
            return result;
        }
        catch
        {
            // Every exception, cancellation included, is turned into an empty list, so callers
            // never see a throw from here.
            return [];
        }
    }

    public async Task<BriefcasePullResult> PullAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        if (_backend.BaseUrl is null)
        {
            return BriefcasePullResult.Failed("No environment is configured to pull from.");
        }

        var token = await _backend.GetValidAccessTokenAsync(cancellationToken);
        if (token is null)
        {
            return BriefcasePullResult.Failed("Sign in to your NorraTia account first.");
        }

        try
        {
            // The export request carries only the layout id as its JSON body.
            using var request = new HttpRequestMessage(HttpMethod.Post, _backend.BaseUrl + "/api/rc/packages/export")
            {
                Content = JsonContent.Create(new { layoutId }),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

            // Stream straight to disk — the .rspkg can be large and there is no reason to buffer it.
            using var response = await _backend.Http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // For example, a 404 reply gives "Pull failed (404 NotFound)."
                return BriefcasePullResult.Failed($"Pull failed ({(int)response.StatusCode} {response.StatusCode}).");
            }

            Directory.CreateDirectory(_packagesDir);
            var path = Path.Combine(_packagesDir, $"layout-{layoutId}.rspkg");
            // Writing to a .tmp file first means a broken download never replaces an existing
            // package; File.Create truncates any .tmp left from an earlier attempt.
            var tmp = path + ".tmp";
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var destination = File.Create(tmp))
            {
                await source.CopyToAsync(destination, cancellationToken);
            }
            // Overwrite replaces the package from an earlier pull of the same layout.
            File.Move(tmp, path, overwrite: true);

            var size = new FileInfo(path).Length;
            // The size is read from the file on disk after the move.
            return BriefcasePullResult.Ok(path, size);
        }
        catch (Exception ex)
        {
            // Network, disk and cancellation errors all become a failed result that carries the
            // exception message.
            return BriefcasePullResult.Failed("Couldn't pull the layout: " + ex.Message);
        }
    }

    public async Task<BriefcasePushResult> PushAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        if (_backend.BaseUrl is null)
        {
            return BriefcasePushResult.Failed("No environment is configured to push to.");
        }

        var token = await _backend.GetValidAccessTokenAsync(cancellationToken);
        if (token is null)
        {
            return BriefcasePushResult.Failed("Sign in to your NorraTia account first.");
        }

        // Same path rule as PullAsync, so only a package pulled for this layout id is found.
        var path = Path.Combine(_packagesDir, $"layout-{layoutId}.rspkg");
        if (!File.Exists(path))
        {
            // This is also what a second push sees, because a successful push renames the file.
            return BriefcasePushResult.Failed("No local briefcase to push — pull the layout first.");
        }

        try
        {
            // Declared outside the using blocks so the counts are still readable after the request
            // content and file stream are disposed.
            ImportResultDto? result;
            using (var content = new MultipartFormDataContent())
            {
                // The layout id goes in its own form field and also inside the uploaded file name.
                content.Add(new StringContent(layoutId.ToString()), "layoutId");
                // The file stays open until SendAsync has read it into the request body.
                await using (var fileStream = File.OpenRead(path))
                {
                    var file = new StreamContent(fileStream);
                    file.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    content.Add(file, "rspkg", $"layout-{layoutId}.rspkg");
                    using var request = new HttpRequestMessage(HttpMethod.Post, _backend.BaseUrl + "/api/rc/packages/import-offline-session")
                    {
                        Content = content,
                    };
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    // The whole response is read here, without ResponseHeadersRead, since the
                    // reply is a small JSON result.
                    using var response = await _backend.Http.SendAsync(request, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                    {
                        return BriefcasePushResult.Failed($"Push failed ({(int)response.StatusCode} {response.StatusCode}).");
                    }
                    // A success body that parses as null or reports Success false is treated as a
                    // failed push, and the local briefcase is kept for another try.
                    result = await response.Content.ReadFromJsonAsync<ImportResultDto>(Json, cancellationToken);
                    if (result is null || !result.Success)
                    {
                        return BriefcasePushResult.Failed("Push failed — the server did not import the briefcase.");
                    }
                }
            }

            // Archive the briefcase so the next pull lands fresh.
            try { File.Move(path, path + ".pushed", overwrite: true); } catch { /* best-effort */ }

            // Example: 3 odometer updates plus 2 session logs with the rest 0 gives "5 change(s)
            // merged". Success has already been checked above.
            var applied = result.OdometerUpdatesApplied + result.CalibrationRunsImported + result.SessionLogsImported
                + result.ConsistChangesApplied + result.OperationalEventsAppended;
            // The count only changes the wording; zero changes is still a successful push. A
            // failed .pushed rename is ignored, and the package then keeps its original name.
            return BriefcasePushResult.Ok(applied, applied == 0
                ? "Pushed — no new changes to merge."
                : $"Pushed — {applied} change(s) merged into production.");
        }
        catch (Exception ex)
        {
            // A throw during upload or parsing lands here, and the local package keeps its
            // original name.
            return BriefcasePushResult.Failed("Couldn't push the layout: " + ex.Message);
        }
    }

    /// <summary>The offline-session import result returned by the backend.</summary>
    private sealed record ImportResultDto(
        bool Success,
        int OdometerUpdatesApplied,
        int CalibrationRunsImported,
        int SessionLogsImported,
        int ConsistChangesApplied,
        int OperationalEventsAppended);
}
