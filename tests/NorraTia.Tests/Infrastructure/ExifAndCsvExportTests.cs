/*
 * Covers two separate services. The first test writes a 16x16 JPEG whose EXIF holds GPS latitude
 * tags and a camera model. It passes that stream to ExifStrippingService and reloads the result
 * with ImageSharp to see which tags survived. The second test seeds four rolling stock rows in an
 * in-memory TenantDbContext. It then splits the CSV bytes returned by CsvExportService into lines.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Services;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using SixLabors.ImageSharp.PixelFormats;

namespace NorraTia.Tests.Infrastructure;

/// <summary>
/// Privacy stripping of uploaded photos, and the inventory CSV export.
/// </summary>
public class ExifAndCsvExportTests
{
    [Fact]
    public async Task StripGpsDataAsync_removes_the_location_and_keeps_the_camera()
    {
        using var source = new Image<Rgba32>(16, 16);
        source.Metadata.ExifProfile = new ExifProfile();
        // An EXIF GPS latitude is stored as three rationals: degrees, minutes and seconds, here
        // 47, 36 and 0.
        source.Metadata.ExifProfile.SetValue(ExifTag.GPSLatitude, new[] { new Rational(47, 1), new Rational(36, 1), new Rational(0, 1) });
        source.Metadata.ExifProfile.SetValue(ExifTag.GPSLatitudeRef, "N");
        source.Metadata.ExifProfile.SetValue(ExifTag.Model, "Pixel 8");
        // The stream is not rewound after saving, so its position sits at the end of the written
        // JPEG when both service calls receive it.
        var input = new MemoryStream();
        await source.SaveAsJpegAsync(input);
        var service = new ExifStrippingService(NullLogger<ExifStrippingService>.Instance);
        Assert.True(service.ContainsSensitiveExifData(input));

        using var output = await service.StripGpsDataAsync(input);

        using var stripped = await Image.LoadAsync(output);
        // The stripped image still has an EXIF profile. Only the GPS tags are expected to be gone,
        // and the Model tag is expected to keep its value.
        Assert.Null(stripped.Metadata.ExifProfile!.GetValue(ExifTag.GPSLatitude));
        Assert.Null(stripped.Metadata.ExifProfile.GetValue(ExifTag.GPSLatitudeRef));
        Assert.Equal("Pixel 8", stripped.Metadata.ExifProfile.GetValue(ExifTag.Model)?.Value);
    }

    [Fact]
    public async Task ExportInventoryToCsvAsync_writes_the_organisation_s_live_items_sorted_by_road()
    {
        var org = Guid.NewGuid();
        using var context = new TenantDbContext(new DbContextOptionsBuilder<TenantDbContext>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options);
        context.SetTenantId(org);
        var up = RollingStock.Create(org, "UP", "Union Pacific", RollingStockType.Locomotive, "HO", "4014");
        var bn = RollingStock.Create(org, "BN", "Burlington Northern", RollingStockType.Locomotive, "HO", "5001");
        var gone = RollingStock.Create(org, "GN", "Great Northern", RollingStockType.Locomotive, "HO", "77");
        // Setting DeletedAt marks the Great Northern locomotive as deleted, and the export is
        // expected to leave it out.
        gone.DeletedAt = DateTime.UtcNow;
        // The Southern Pacific item belongs to another random organisation. Four rows are stored,
        // but only the two live rows for org should be exported.
        context.RollingStocks.AddRange(up, bn, gone, RollingStock.Create(Guid.NewGuid(), "SP", "Southern Pacific", RollingStockType.Locomotive, "N", "1"));
        await context.SaveChangesAsync();

        var result = await new CsvExportService(context, NullLogger<CsvExportService>.Instance).ExportInventoryToCsvAsync(org);

        Assert.True(result.IsSuccess, result.Error);
        // The bytes start with a UTF-8 byte order mark, which TrimStart removes, and rows end in
        // CRLF. RemoveEmptyEntries drops the empty piece after the final line break, leaving the
        // header plus two rows.
        var lines = Encoding.UTF8.GetString(result.Value!).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("\"Name\",\"ReportingMark\",\"RoadNumber\",\"RoadName\"", lines[0]);
        // Burlington Northern comes before Union Pacific although 4014 is lower than 5001. The
        // rows are therefore ordered by road name, not by road number.
        Assert.Contains("\"5001\",\"Burlington Northern\"", lines[1]);
        Assert.Contains("\"4014\",\"Union Pacific\"", lines[2]);
    }
}
