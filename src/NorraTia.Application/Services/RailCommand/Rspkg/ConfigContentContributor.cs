/*
 * Writes the "config" section of an rspkg zip archive as four JSON entries, in a fixed sequence:
 * fast-clock settings read from the layout row, switchboard panels from a dispatcher query, an
 * empty cameras array, and hardware connections from a second query. Each entry is created,
 * written and its stream disposed before the next begins, so the archive only ever has one entry
 * open at a time.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

public sealed class ConfigContentContributor : IRspkgContentContributor
{
    private readonly IDispatcher _dispatcher;
    private readonly IApplicationDbContext _dbContext;

    public ConfigContentContributor(IDispatcher dispatcher, IApplicationDbContext dbContext)
    {
        _dispatcher = dispatcher;
        _dbContext = dbContext;
    }

    public string Section => "config";
    public int Order => 4;

    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // 1. fast-clock.json
        var fastClockData = await BuildFastClockDataAsync(layoutId, ct);
        await AddJsonEntryAsync(archive, "config/fast-clock.json", fastClockData, ct);

        // 2. panels.json
        var switchboardQuery = new GetSwitchboardForEditorQuery { LayoutId = layoutId };
        var switchboard = await _dispatcher.QueryAsync(switchboardQuery, ct);
        // A null switchboard or null panel list yields an empty JSON array rather than null, and
        // each panel is stamped with the requested layoutId.
        var panels = (switchboard?.Panels ?? new List<SwitchboardPanelDto>()).Select(p => new
        {
            p.PanelId,
            LayoutId = layoutId,
            p.Name,
            p.Index,
            GridWidth = p.GridWidth,
            GridHeight = p.GridHeight,
            CellSize = p.CellSize,
            p.Cells
        }).ToArray();
        await AddJsonEntryAsync(archive, "config/panels.json", panels, ct);

        // 3. cameras.json
        await AddJsonEntryAsync(archive, "config/cameras.json", Array.Empty<object>(), ct);

        // 4. hardware.json
        var hardwareQuery = new GetHardwareConnectionsQuery();
        // The hardware query is built without the layout id, so what gets exported is whatever
        // that query returns, not something filtered here by layout.
        var hardwareConnections = await _dispatcher.QueryAsync(hardwareQuery, ct);
        await AddJsonEntryAsync(archive, "config/hardware.json", hardwareConnections, ct);
    }

    /// <summary>
    /// Falls back to ratio 6 and start "08:00" when the layout is missing or has fast clock off,
    /// and also when fast clock is on but DefaultClockRatio is null; a stored ratio of 12 would
    /// serialize as Ratio 12.
    /// </summary>
    private async Task<object> BuildFastClockDataAsync(Guid layoutId, CancellationToken ct)
    {
        var layout = await _dbContext.Layouts
            .AsNoTracking()
            .Where(l => l.Id == layoutId)
            .Select(l => new { l.UsesFastClock, l.DefaultClockRatio })
            .FirstOrDefaultAsync(ct);

        if (layout != null && layout.UsesFastClock)
        {
            return new 
            { 
                Ratio = layout.DefaultClockRatio ?? 6m, 
                StartTime = "08:00", 
                IsPaused = false 
            };
        }
        
        return new 
        { 
            Ratio = 6, 
            StartTime = "08:00", 
            IsPaused = false 
        };
    }

    /// <summary>
    /// Property names keep their PascalCase because no serializer options are passed, and the
    /// "await using" disposes the entry stream before the next entry is created.
    /// </summary>
    private static async Task AddJsonEntryAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(path);
        await using var stream = entry.Open();
        await JsonSerializer.SerializeAsync(stream, data, cancellationToken: ct);
    }
}
