/*
 * Builds the layout section of a package by writing four JSON entries under "layout/" into a zip
 * archive: the layout graph, signaling rules, hardware map and automation settings for one layout.
 * ContributeAsync awaits four dispatcher queries one after another, and only then writes each
 * result through AddJsonEntryAsync, so a failing query leaves no partial layout entries in the
 * archive.
 */
using System.IO.Compression;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class LayoutContentContributor : IRspkgContentContributor
{
    private readonly IDispatcher _dispatcher;

    public LayoutContentContributor(IDispatcher dispatcher)
    {
        _dispatcher = dispatcher;
    }

    public string Section => "layout";
    public int Order => 1;

    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // 1. Layout Graph
        var graphData = await _dispatcher.QueryAsync(new GetLayoutGraphQuery { LayoutId = layoutId }, ct);
        
        // 2. Signaling Rules
        var signalingData = await _dispatcher.QueryAsync(new GetLayoutSignalingRulesQuery { LayoutId = layoutId }, ct);
        
        // 3. Hardware Map
        var hardwareData = await _dispatcher.QueryAsync(new GetLayoutHardwareMapQuery { LayoutId = layoutId }, ct);
        
        // 4. Automation Settings
        var automationData = await _dispatcher.QueryAsync(new GetLayoutAutomationQuery { LayoutId = layoutId }, ct);

        // Add entries to archive
        await AddJsonEntryAsync(archive, "layout/layout.json", graphData, ct);
        // Entries are written one at a time because each call disposes its entry stream before the
        // next entry is created.
        await AddJsonEntryAsync(archive, "layout/signaling-rules.json", signalingData, ct);
        await AddJsonEntryAsync(archive, "layout/hardware-map.json", hardwareData, ct);
        await AddJsonEntryAsync(archive, "layout/automation.json", automationData, ct);
    }

    /// <summary>
    /// Creates an entry at the given path, opens its stream and serializes the data with default
    /// JsonSerializer settings. The await using closes the entry stream before returning, which a
    /// zip archive being created requires before another entry can be opened.
    /// </summary>
    private static async Task AddJsonEntryAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(path);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, cancellationToken: ct);
    }
}
