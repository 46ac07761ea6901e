/*
 * Builds small .yrrg files in memory and checks how TrainControllerParserService reads them. Yrrg
 * writes a zip with one entry, whose payload is a 16-byte header followed by fixed-size element
 * records. The first test expects the drawn track pieces to be classified by how their cells
 * connect, with a distant link kept as a Link. The second test expects a failure when the zip has
 * no .tmp entry.
 */
using System.IO.Compression;
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.DTOs.TrainController;
using NorraTia.Infrastructure.Services.TrainController;

namespace NorraTia.Tests.Infrastructure;

public class TrainControllerParserServiceTests
{
    /// <summary>
    /// One static parser instance serves both tests.
    /// </summary>
    private static readonly TrainControllerParserService Parser = new(NullLogger<TrainControllerParserService>.Instance);

    /// <summary>A .yrrg zip whose .tmp entry holds the given switchboard element records.</summary>
    private static MemoryStream Yrrg(string entryName, params (int C0, int R0, int C1, int R1)[] records)
    {
        // The payload opens with 16 zero bytes before the first record.
        var payload = new MemoryStream();
        payload.Write(new byte[16]);
        foreach (var (c0, r0, c1, r1) in records)
        {
            // Each record is 3 + 4×2 + 8 = 19 bytes: three fixed lead bytes, four values written
            // as unsigned 16-bit in the machine's byte order, then eight zero bytes.
            payload.Write([0xE7, 0x15, 0x00]);
            foreach (var v in new[] { c0, r0, c1, r1 })
                payload.Write(BitConverter.GetBytes((ushort)v));
            payload.Write(new byte[8]);
        }

        var file = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed. Disposal writes
        // the zip's central directory, so the using block must end before the stream is rewound.
        using (var zip = new ZipArchive(file, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var entry = zip.CreateEntry(entryName).Open();
            entry.Write(payload.ToArray());
        }

        // The stream is rewound so the parser reads from its start.
        file.Position = 0;
        return file;
    }

    [Fact]
    public async Task ParseYrrgFileAsync_reads_the_switchboard_track_from_the_zip_container()
    {
        // A straight run (2,5)-(3,5)-(4,5) with a diverging leg (3,5)-(4,6), plus a link far
        // below that is not drawn.
        using var file = Yrrg("layout.tmp", (2, 5, 3, 5), (3, 5, 4, 5), (3, 5, 4, 6), (7, 10, 7, 40));

        var result = await Parser.ParseYrrgFileAsync(file, "layout.yrrg");

        Assert.True(result.Success);
        Assert.Equal("Zip", result.FileInfo.ContainerFormat);
        // Links are left out and the other pieces are keyed by their starting cell; (3,5) is where
        // the diverging leg branches, so it is not a plain straight.
        var cells = result.SwitchboardSummary.Elements
            .Where(e => e.ElementType != TcSwitchboardElementType.Link)
            .ToDictionary(e => (e.FromCol, e.FromRow), e => e.ElementType);
        Assert.Equal(TcSwitchboardElementType.Straight, cells[(2, 5)]);
        Assert.Equal(TcSwitchboardElementType.Straight, cells[(4, 5)]);
        Assert.NotEqual(TcSwitchboardElementType.Straight, cells[(3, 5)]);
        // The (7,10)-(7,40) record spans 30 rows and stays a Link.
        Assert.Contains(result.SwitchboardSummary.Elements, e => e.ElementType == TcSwitchboardElementType.Link && e.FromRow == 10 && e.ToRow == 40);
        // A width of 3 matches columns 2 to 4, so the link's column 7 does not widen the grid.
        Assert.Equal(3, result.SwitchboardSummary.GridWidth);
    }

    [Fact]
    public async Task ParseYrrgFileAsync_fails_on_a_zip_without_the_project_entry()
    {
        // The records are valid, but the entry is not named .tmp.
        using var file = Yrrg("readme.txt", (2, 5, 3, 5));

        var result = await Parser.ParseYrrgFileAsync(file, "broken.yrrg");

        Assert.False(result.Success);
        Assert.Contains("No .tmp file", result.ErrorMessage);
        // Even on failure the summary is present, with an empty element list.
        Assert.Empty(result.SwitchboardSummary.Elements);
    }
}
