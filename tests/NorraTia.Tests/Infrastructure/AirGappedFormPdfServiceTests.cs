/*
 * Builds a session packet from a clock-sheet request and a two-form train-order request, reads the
 * PDF back with PdfPig, and checks two things: the clock sheet fills the first page, and both
 * train orders share the second page, numbered on from the starting number.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Infrastructure.Services;
using UglyToad.PdfPig;

namespace NorraTia.Tests.Infrastructure;

public class AirGappedFormPdfServiceTests
{
    [Fact]
    public async Task GenerateSessionPacketPdfAsync_merges_the_clock_sheet_and_the_train_orders_in_order()
    {
        var service = new AirGappedFormPdfService(NullLogger<AirGappedFormPdfService>.Instance);

        var pdf = await service.GenerateSessionPacketPdfAsync(new SessionPacketRequest
        {
            RailroadName = "Ofotbanen",
            GameClockSheet = new GameClockSheetRequest { TimeRatio = 6 },
            TrainOrders = new TrainOrderFormRequest { FormCount = 2, StartingOrderNumber = 41, StationName = "Kiruna" },
        });

        using var document = PdfDocument.Open(pdf);
        // Each page becomes one string of its words joined by spaces, so a phrase such as "ORDER
        // No. 41" can match across word boundaries.
        var pages = document.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToList();
        Assert.Equal(2, pages.Count);
        Assert.Contains("GAME CLOCK SHEET", pages[0]);
        Assert.Contains("Time Ratio 6:1", pages[0]);
        Assert.Contains("ORDER No. 41", pages[1]);
        Assert.Contains("ORDER No. 42", pages[1]);
        Assert.Contains("Station: Kiruna", pages[1]);
    }
}
