/*
 * Renders car cards through CarCardPdfService with no QR code service and reads the PDF back with
 * PdfPig. One test checks that each card's marks, road number, type description and empty-return
 * station appear as words on a single page. The other checks that large cards break onto a new
 * page after four.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Services;
using UglyToad.PdfPig;

namespace NorraTia.Tests.Infrastructure;

public class CarCardPdfServiceTests
{
    [Fact]
    public async Task GenerateCarCardsPdfAsync_prints_each_cars_marks_number_and_type_on_its_card()
    {
        var organizationId = Guid.NewGuid();
        var layoutId = Guid.NewGuid();
        var cards = new[]
        {
            CarCard.Create(organizationId, layoutId, "BNSF 723104", "XM", "50ft Boxcar", "BNSF", emptyReturn: "Galesburg"),
            CarCard.Create(organizationId, layoutId, "ATSF", "HT", "Open Hopper", "ATSF", roadNumber: "180455"),
        };
        // Cards not tied to a rolling stock item ask the QR code service for nothing.
        var service = new CarCardPdfService(NullLogger<CarCardPdfService>.Instance, qrCodeService: null!);

        var pdf = await service.GenerateCarCardsPdfAsync(cards, new CarCardPdfOptions { Size = CarCardSize.Standard });

        using var document = PdfDocument.Open(pdf);
        var page = Assert.Single(document.GetPages());
        var words = page.GetWords().Select(w => w.Text).ToList();
        // Assert.Subset only needs these words somewhere on the page, so other text on the cards
        // does not matter. The first card's marks and number, given as one string, still show up
        // as two words.
        Assert.Subset(words.ToHashSet(), new HashSet<string> { "BNSF", "723104", "50ft", "Boxcar", "Galesburg", "ATSF", "180455", "Open", "Hopper" });
    }

    [Fact]
    public async Task Five_large_cards_print_four_to_a_page_so_the_fifth_is_not_cut_off()
    {
        var organizationId = Guid.NewGuid();
        var layoutId = Guid.NewGuid();
        // Road numbers run from 10001 to 10005, so 10005 identifies the fifth card. At four large
        // cards per page, it is the only card on page two.
        var cards = Enumerable.Range(1, 5)
            .Select(n => CarCard.Create(organizationId, layoutId, "GN", "XM", "40ft Boxcar", "GN", roadNumber: $"1000{n}"))
            .ToList();
        var service = new CarCardPdfService(NullLogger<CarCardPdfService>.Instance, qrCodeService: null!);

        var pdf = await service.GenerateCarCardsPdfAsync(cards, new CarCardPdfOptions { Size = CarCardSize.Large });

        using var document = PdfDocument.Open(pdf);
        var pages = document.GetPages().ToList();
        Assert.Equal(2, pages.Count);
        Assert.Contains("10005", pages[1].GetWords().Select(w => w.Text));
    }
}
