/*
 * Builds the roster section of a package in memory and reads it back. Rows are seeded into an
 * InMemory context, the five roster query handlers are registered behind a real Dispatcher, and
 * RosterContentContributor writes its entries into a ZipArchive. The test then reopens the bytes
 * and checks three things: the inventory JSON, the per-unit photo entry, and the calibration file,
 * which should name only the unit that has a speed profile.
 */
using System.IO.Compression;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.RailCommand;
using NorraTia.Application.Services.RailCommand.Rspkg;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.RailCommand;
using NorraTia.SharedKernel;

namespace NorraTia.Tests.Application;

/// <summary>
/// The roster section of an .rspkg package, read from the device-side TenantDbContext (EF InMemory).
/// </summary>
public class RspkgRosterTests
{
    [Fact]
    public async Task Roster_section_holds_the_inventory_the_calibrated_speed_steps_and_the_stored_photo()
    {
        var organization = Guid.NewGuid();
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        var tenant = new TenantService(context);
        tenant.SetCurrentTenant(organization);
        // Only the calibrated unit gets a decoder configuration with a speed profile and a stored
        // photo. The plain unit is the control that must be absent from both the photo and the
        // calibration entries.
        var calibrated = RollingStock.Create(organization, "BN", "Burlington Northern", RollingStockType.Locomotive, "HO", "5000");
        var plain = RollingStock.Create(organization, "GN", "Great Northern", RollingStockType.Locomotive, "HO", "400");
        context.RollingStocks.AddRange(calibrated, plain);
        var decoder = DecoderConfiguration.Create(organization, calibrated.Id, 5000);
        decoder.SetJmriSpeedProfile("{\"speeds\":{\"10\":{\"forward\":12.5,\"reverse\":11.0}}}");
        context.DecoderConfigurations.Add(decoder);
        context.Photos.Add(Photo.Create(organization, calibrated.Id, "RollingStock", "photos/bn5000.jpg", "bn5000.jpg", "image/jpeg", 3, PhotoPosition.Left, Guid.NewGuid()));
        await context.SaveChangesAsync();
        byte[] image = [0xFF, 0xD8, 0xFF];

        var services = new ServiceCollection();
        services.AddSingleton<IApplicationDbContext>(context);
        services.AddSingleton<ITenantService>(tenant);
        // The storage fake answers every call with the same kind of Task: a stream over the test
        // bytes for the stored photo path, and null for any other path.
        services.AddSingleton(ScheduledJobTests.Fake<IStorageService>.With((method, args) =>
            Task.FromResult<Stream?>(Equals(args![0], "photos/bn5000.jpg") ? new MemoryStream(image) : null)));
        services.AddScoped<IQueryHandler<GetRcRollingStockQuery, List<RcRollingStockDto>>, GetRcRollingStockQueryHandler>();
        services.AddScoped<IQueryHandler<GetConsistsQuery, List<ConsistDto>>, GetConsistsQueryHandler>();
        services.AddScoped<IQueryHandler<GetDecoderConfigsQuery, List<DecoderConfigDto>>, GetDecoderConfigsQueryHandler>();
        services.AddScoped<IQueryHandler<GetSpeedProfilesQuery, List<SpeedProfileDto>>, GetSpeedProfilesQueryHandler>();
        services.AddScoped<IQueryHandler<GetRollingStockPhotoQuery, RollingStockPhotoResult?>, GetRollingStockPhotoQueryHandler>();
        using var provider = services.BuildServiceProvider();

        using var package = new MemoryStream();
        // leaveOpen keeps package usable after the archive is disposed. Disposal at the end of
        // this block is what finishes the zip, so ToArray has to come after it or the reader below
        // would see an incomplete archive.
        using (var archive = new ZipArchive(package, ZipArchiveMode.Create, leaveOpen: true))
        {
            await new RosterContentContributor(new Dispatcher(provider), new RscalBinaryWriter())
                .ContributeAsync(archive, Guid.NewGuid(), organization, CancellationToken.None);
        }

        using var read = new ZipArchive(new MemoryStream(package.ToArray()), ZipArchiveMode.Read);
        using (var inventory = new StreamReader(read.GetEntry("roster/inventory.json")!.Open()))
        {
            var json = await inventory.ReadToEndAsync();
            Assert.Contains("Burlington Northern", json);
            Assert.Contains("Great Northern", json);
        }
        var photo = new MemoryStream();
        await read.GetEntry($"roster/photos/{calibrated.Id}.jpg")!.Open().CopyToAsync(photo);
        Assert.Equal(image, photo.ToArray());
        Assert.Null(read.GetEntry($"roster/photos/{plain.Id}.jpg"));
        var calibration = new MemoryStream();
        await read.GetEntry("roster/calibrations.rscal")!.Open().CopyToAsync(calibration);
        // The calibration entry is binary, so unit ids are searched as raw Guid bytes. The
        // calibrated id must appear somewhere after the first byte, and the plain id must not
        // appear at all.
        Assert.True(calibration.ToArray().AsSpan().IndexOf(calibrated.Id.ToByteArray()) > 0);
        Assert.True(calibration.ToArray().AsSpan().IndexOf(plain.Id.ToByteArray()) < 0);
    }
}
