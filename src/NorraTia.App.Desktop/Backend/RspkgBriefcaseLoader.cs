/*
 * Checks a local .rspkg briefcase and describes it for the app. LoadAsync reads the file, passes
 * its bytes to the RspkgOpener, and then applies its checks in order: opener success, organization
 * match, and the 30-day offline window counted from the export timestamp. Each failure, including
 * exceptions from reading or opening, is returned as a BriefcaseLoadResult.Fail message rather
 * than thrown. On success it returns a BriefcaseInfo whose layout id is taken from the file name
 * when that name matches.
 */
using NorraTia.Application.Services.RailCommand.Rspkg;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Backend;

/// <summary>
/// Server → client briefcase load: opens an <c>.rspkg</c> with <see cref="RspkgOpener"/> and
/// runs the 30-day offline-grace check.
/// </summary>
internal sealed class RspkgBriefcaseLoader : IBriefcaseLoader
{
    /// <summary>
    /// Number of days an exported briefcase may be used offline.
    /// </summary>
    private const int MaxOfflineDays = 30;

    private readonly RspkgOpener _opener;

    public RspkgBriefcaseLoader(RspkgOpener? opener = null)
    {
        // Without an injected opener, a default RspkgOpener is created.
        _opener = opener ?? new RspkgOpener();
    }

    public async Task<BriefcaseLoadResult> LoadAsync(
        string filePath,
        Guid? expectedOrganizationId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return BriefcaseLoadResult.Fail(
                "That .rspkg file could not be found.");
        }

        byte[] content;
        try
        {
            content = await File.ReadAllBytesAsync(filePath, cancellationToken);
        }
        catch (Exception ex)
        {
            return BriefcaseLoadResult.Fail(
                $"Couldn't read the briefcase: {ex.Message}");
        }

        RspkgOpenResult opened;
        try
        {
            // The whole file is held in memory, and its length later becomes SizeBytes.
            opened = _opener.Open(content);
        }
        catch (Exception ex)
        {
            // Anything the opener throws is treated as an invalid/corrupt briefcase.
            return BriefcaseLoadResult.Fail(
                $"The briefcase could not be opened: {ex.Message}");
        }

        if (!opened.Success)
        {
            return BriefcaseLoadResult.Fail(
                opened.ErrorMessage ?? "The briefcase is invalid.");
        }

        // The organization check runs only when a non-empty id is expected. A null id or
        // Guid.Empty accepts a briefcase from any organization.
        if (expectedOrganizationId is { } expected
            && expected != Guid.Empty
            && expected != opened.OrganizationId)
        {
            return BriefcaseLoadResult.Fail(
                "This briefcase belongs to a different organization than the one you're signed into.");
        }

        // SpecifyKind relabels the timestamp as UTC without converting it, so a value of any kind
        // is read as if it were already UTC.
        var exportedAtUtc = new DateTimeOffset(DateTime.SpecifyKind(
            opened.ExportTimestamp,
            DateTimeKind.Utc));
        var graceUntil = exportedAtUtc.AddDays(MaxOfflineDays);
        // The comparison is strict: a briefcase exported at time T still loads at exactly T + 30
        // days and fails one tick after that.
        if (DateTimeOffset.UtcNow > graceUntil)
        {
            return BriefcaseLoadResult.Fail(
                $"This briefcase is past its {MaxOfflineDays}-day offline grace (exported {exportedAtUtc:yyyy-MM-dd}). " +
                "Reconnect and pull a fresh copy.");
        }

        // The layout id comes only from the file name and never from the package contents. Layout
        // name is left null.
        var layoutId = TryParseLayoutIdFromFileName(filePath);

        var info = new BriefcaseInfo(
            OrganizationId: opened.OrganizationId,
            LayoutId: layoutId,
            LayoutName: null,
            FilePath: filePath,
            ExportedAtUtc: exportedAtUtc,
            SizeBytes: content.LongLength,
            MaxOfflineDays: MaxOfflineDays);

        return BriefcaseLoadResult.Ok(info);
    }

    /// <summary>
    /// A stem of "layout-" followed by a GUID yields that GUID, with the prefix matched
    /// case-insensitively. Any other name, or a suffix that is not a GUID, gives null.
    /// </summary>
    private static Guid? TryParseLayoutIdFromFileName(string filePath)
    {
        var stem = Path.GetFileNameWithoutExtension(filePath);
        const string prefix = "layout-";
        if (stem.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParse(stem[prefix.Length..], System.Globalization.CultureInfo.InvariantCulture, out var id))
        {
            return id;
        }

        return null;
    }
}
