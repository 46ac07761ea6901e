/*
 * Writes the roster part of an export archive. Inventory and consists are queried through the
 * dispatcher and written as JSON. The inventory is then walked once to gather decoder configs,
 * build calibration records from calibrated speed profiles, and copy photos. Decoder configs and
 * speed profiles come from one query each for all inventory IDs and are indexed by rolling-stock
 * ID, so the loop only does lookups; photos are still fetched one item at a time. decoders.json is
 * always written, even when empty, while calibrations.rscal is written only when at least one
 * record exists.
 */
using System.IO.Compression;
using System.Text.Json;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;

namespace NorraTia.Application.Services.RailCommand.Rspkg;

/// <summary>
/// Adds roster inventory JSON, .rscal calibration bytes, and photos to the archive.
/// Section="roster", Order=2.
/// </summary>
public sealed class RosterContentContributor : IRspkgContentContributor
{
    private readonly IDispatcher _dispatcher;
    private readonly IRscalBinaryWriter _rscalWriter;

    public RosterContentContributor(IDispatcher dispatcher, IRscalBinaryWriter rscalWriter)
    {
        _dispatcher = dispatcher;
        _rscalWriter = rscalWriter;
    }

    public string Section => "roster";
    /// <summary>
    /// The export service runs contributors in ascending Order, so this one writes after any
    /// contributor with a lower value.
    /// </summary>
    public int Order => 2;

    /// <summary>
    /// The archive must be writable. organizationId is used only to write the calibration file.
    /// </summary>
    public async Task ContributeAsync(ZipArchive archive, Guid layoutId, Guid organizationId, CancellationToken ct)
    {
        // 1. roster/inventory.json
        var inventory = await _dispatcher.QueryAsync(new GetRcRollingStockQuery(), ct);
        await AddJsonEntryAsync(archive, "roster/inventory.json", inventory, ct);

        // 2. roster/consists.json
        var consists = await _dispatcher.QueryAsync(new GetConsistsQuery(), ct);
        await AddJsonEntryAsync(archive, "roster/consists.json", consists, ct);

        // 3. roster/photos/{stockId}.jpg, roster/decoders.json + roster/calibrations.rscal
        //    Decoder configs and speed profiles are per-rolling-stock; package the
        //    ones that exist, and build the stock-agnostic calibration records for
        //    every stock that has a calibrated speed profile.
        var decoderConfigs = new List<DecoderConfigDto>();
        var rscalRecords = new List<RscalRecord>();

        // Passing every inventory ID to the two queries below avoids one query per rolling stock.
        var inventoryIds = inventory.Select(item => item.Id).ToList();
        // ToDictionary throws ArgumentException if a query returns two rows with the same
        // RollingStockId.
        var decoderConfigsByStock = (await _dispatcher.QueryAsync(
            new GetDecoderConfigsQuery { RollingStockIds = inventoryIds }, ct))
            .ToDictionary(config => config.RollingStockId);
        var speedProfilesByStock = (await _dispatcher.QueryAsync(
            new GetSpeedProfilesQuery { RollingStockIds = inventoryIds }, ct))
            .ToDictionary(profile => profile.RollingStockId);

        foreach (var item in inventory)
        {
            if (decoderConfigsByStock.TryGetValue(item.Id, out var decoderConfig))
            {
                decoderConfigs.Add(decoderConfig);
            }

            // A stock with an uncalibrated profile, or no profile, gets no calibration record.
            // Step numbers are narrowed to byte, and speed and stopping distance to float, for the
            // binary record.
            if (speedProfilesByStock.TryGetValue(item.Id, out var profile) && profile.IsCalibrated)
            {
                rscalRecords.Add(new RscalRecord
                {
                    RollingStockId = item.Id,
                    ForwardSteps = profile.ForwardSteps
                        .Select(s => new RscalSpeedStep { StepNumber = (byte)s.Step, ScaleMph = (float)s.ScaleMph, StoppingMm = (float)s.StoppingMm })
                        .ToList(),
                    ReverseSteps = profile.ReverseSteps
                        .Select(s => new RscalSpeedStep { StepNumber = (byte)s.Step, ScaleMph = (float)s.ScaleMph, StoppingMm = (float)s.StoppingMm })
                        .ToList()
                });
            }

            // A stock flagged with a photo whose query returns null is skipped without an entry.
            if (!item.HasPhoto) continue;
            var photo = await _dispatcher.QueryAsync(
                new GetRollingStockPhotoQuery { RollingStockId = item.Id }, ct);
            if (photo is null) continue;
            var photoEntry = archive.CreateEntry($"roster/photos/{item.Id}.jpg");
            // The stream is disposed at the end of each loop pass, which closes this entry before
            // the next one is created.
            await using var photoStream = photoEntry.Open();
            await photoStream.WriteAsync(photo.Data, ct);
        }

        await AddJsonEntryAsync(archive, "roster/decoders.json", decoderConfigs, ct);

        // With no calibrated stock the .rscal entry is omitted entirely.
        if (rscalRecords.Count > 0)
        {
            var rscalBytes = _rscalWriter.Write(rscalRecords, organizationId);
            var rscalEntry = archive.CreateEntry("roster/calibrations.rscal");
            await using var entryStream = rscalEntry.Open();
            await entryStream.WriteAsync(rscalBytes, ct);
        }
    }

    /// <summary>
    /// Uses JsonSerializer's default options, so property names keep their C# casing.
    /// </summary>
    private static async Task AddJsonEntryAsync<T>(ZipArchive archive, string path, T data, CancellationToken ct)
    {
        var entry = archive.CreateEntry(path);
        await using var entryStream = entry.Open();
        await JsonSerializer.SerializeAsync(entryStream, data, cancellationToken: ct);
    }
}
