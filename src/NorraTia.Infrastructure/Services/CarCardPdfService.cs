/*
 * Renders rail operating paperwork (car cards, waybills, switchlists and several forms) into PDF
 * byte arrays with Syncfusion. Each public method builds its own PdfDocument. It places items at
 * computed coordinates, lets a private Draw routine paint each one into its rectangle, then saves
 * to a MemoryStream and returns the bytes. Car cards and the forms share the size grid from
 * ResolveCardLayout, and the forms go through one generic renderer. Waybills use a fixed
 * three-column grid, and the combined output puts a car card and its waybill on each page. Calls
 * share only the injected logger, the QR service and the static colours.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Drawing;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.Pdf;

namespace NorraTia.Infrastructure.Services;

public class CarCardPdfService : ICarCardPdfService
{
    /// <summary>
    /// Writes one information entry per generated PDF, and a warning when a car card's QR code
    /// cannot be drawn.
    /// </summary>
    private readonly ILogger<CarCardPdfService> _logger;
    /// <summary>
    /// Consulted only by DrawCarCardAsync, and only when the options ask for a QR code and the card
    /// has a rolling-stock id.
    /// </summary>
    private readonly IQrCodeService _qrCodeService;

    /// <summary>
    /// Shared palette. ClassicYellow is used only for Classic-style car cards. ClassicGreen is used
    /// by both waybill routines, and HeaderBlue by car card headers, waybill headers and the
    /// special-waybill title. StripeRed colours the bad-order stripe, title and active status as
    /// well as the unit train's held status.
    /// </summary>
    private static readonly PdfColor ClassicYellow = new(255, 255, 200);   // classic car card
    private static readonly PdfColor ClassicGreen = new(200, 255, 200);    // waybill card
    private static readonly PdfColor HeaderBlue = new(0, 51, 102);         // standard header
    private static readonly PdfColor BorderBlack = new(0, 0, 0);
    private static readonly PdfColor ManilaBackground = new(240, 220, 180); // bad-order manila
    private static readonly PdfColor StripeRed = new(192, 32, 32);         // bad-order stripe / stamp
    private static readonly PdfColor StripeBlue = new(28, 86, 168);         // EMPTY-order stripe
    private static readonly PdfColor UnitTrainHeader = new(40, 40, 40);     // unit train header
    private static readonly PdfColor LocoBlack = new(20, 20, 20);          // locomotive card
    private static readonly PdfColor LocoWhite = new(255, 255, 255);

    public CarCardPdfService(ILogger<CarCardPdfService> logger, IQrCodeService qrCodeService)
    {
        _logger = logger;
        _qrCodeService = qrCodeService;
    }

    /// <summary>
    /// Null options become defaults, and the input is materialised once so cards can be picked by
    /// position. An empty list adds no pages. Cards are placed slot by slot according to the
    /// resolved layout.
    /// </summary>
    public async Task<byte[]> GenerateCarCardsPdfAsync(
        IEnumerable<CarCard> carCards,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new CarCardPdfOptions();
        var carCardList = carCards.ToList();

        // An unknown size throws here, before any document is created. An explicit CardsPerPage
        // replaces the size's default. Rows is read only for the log line, so placement below
        // depends on Columns alone.
        var layout = ResolveCardLayout(options.Size);
        var cardsPerPage = options.CardsPerPage ?? layout.DefaultCardsPerPage;

        _logger.LogInformation(
            "Generating PDF for {Count} car cards (size={Size}, {Width}x{Height}pt, {CardsPerPage}/page, grid={Cols}x{Rows})",
            carCardList.Count, options.Size, layout.WidthPt, layout.HeightPt, cardsPerPage, layout.Columns, layout.Rows);

        using var document = new PdfDocument();
        // Set before any page is added, so every page in the loop is Letter with 36pt margins.
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 36;

        // i is the index of the first card on the current page. With the i += cardsPerPage - 1 at
        // the end and the loop's own i++, it advances by cardsPerPage. For 10 cards at 4 per page,
        // pages start at cards 0, 4 and 8, and the last page holds two.
        for (int i = 0; i < carCardList.Count; i++)
        {
            var page = document.Pages.Add();
            var graphics = page.Graphics;

            // j is the slot on the page. The second condition stops a partial last page from
            // indexing past the list.
            for (int j = 0; j < cardsPerPage && (i + j) < carCardList.Count; j++)
            {
                var carCard = carCardList[i + j];
                // Slots fill left to right, then down. With the Standard layout (2 columns,
                // 252×180pt cards, 18pt gap), slot 3 falls at column 1, row 1, so x = 270 and y =
                // 198.
                var col = j % layout.Columns;
                var row = j / layout.Columns;

                var x = col * (layout.WidthPt + layout.SpacingPt);
                var y = row * (layout.HeightPt + layout.SpacingPt);

                // Each card is awaited before the next one, so cards are drawn onto the shared
                // page graphics one at a time, in list order.
                await DrawCarCardAsync(graphics, carCard, x, y, layout.WidthPt, layout.HeightPt, options, cancellationToken);
            }

            // Minus one because the for-loop's own i++ supplies the last step.
            i += cardsPerPage - 1;
        }

        // The document is saved into memory and the array copied out before both using
        // declarations dispose at method exit.
        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Card sizes and gaps are in PDF points, 72 per inch, which matches the inch sizes noted on
    /// each case below.
    /// </summary>
    private readonly record struct CardLayout(
        float WidthPt,
        float HeightPt,
        int Columns,
        int Rows,
        float SpacingPt,
        int DefaultCardsPerPage);

    /// <summary>
    /// Maps each supported size to fixed geometry. Any other enum value throws
    /// ArgumentOutOfRangeException, which propagates out of every public generator that calls this.
    /// </summary>
    private static CardLayout ResolveCardLayout(CarCardSize size) => size switch
    {
        // 4.0" x 2.125" — 1 per column × 4 rows = 4 per page
        CarCardSize.Large => new CardLayout(288f, 153f, Columns: 1, Rows: 4, SpacingPt: 18f, DefaultCardsPerPage: 4),

        // 3.0" x 5.0" — 2 per column × 1 row = 2 per page
        CarCardSize.Medium => new CardLayout(216f, 360f, Columns: 2, Rows: 1, SpacingPt: 18f, DefaultCardsPerPage: 2),

        // 3.0" x 2.0" — 2 per column × 4 rows = 8 per page
        CarCardSize.Small => new CardLayout(216f, 144f, Columns: 2, Rows: 4, SpacingPt: 18f, DefaultCardsPerPage: 8),

        // 3.5" x 2.5" — 2 per column × 2 rows = 4 per page
        CarCardSize.Standard => new CardLayout(252f, 180f, Columns: 2, Rows: 2, SpacingPt: 18f, DefaultCardsPerPage: 4),

        _ => throw new ArgumentOutOfRangeException(nameof(size), size, "Unknown CarCardSize"),
    };

    /// <summary>
    /// Pages are stepped directly by WaybillsPerPage, unlike the adjust-and-increment form of the
    /// car-card loop. The only await is on an already completed task, so the work runs
    /// synchronously.
    /// </summary>
    public async Task<byte[]> GenerateWaybillsPdfAsync(
        IEnumerable<Waybill> waybills,
        WaybillPdfOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new WaybillPdfOptions();
        var waybillList = waybills.ToList();

        _logger.LogInformation("Generating PDF for {Count} waybills", waybillList.Count);

        using var document = new PdfDocument();
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 36;

        // Decides only how many waybills go on each page. Where each one sits comes from the fixed
        // grid below.
        var cardsPerPage = options.WaybillsPerPage;
        var cardWidth = 180f;
        var cardHeight = 144f;
        var spacing = 12f;

        for (int i = 0; i < waybillList.Count; i += cardsPerPage)
        {
            var page = document.Pages.Add();
            var graphics = page.Graphics;

            for (int j = 0; j < cardsPerPage && (i + j) < waybillList.Count; j++)
            {
                var waybill = waybillList[i + j];
                // Waybills always use a fixed 3-column grid of 144pt-high cards, independent of
                // WaybillsPerPage. Card width is at most 180pt and narrows so 3 across fit the
                // printable width.
                var col = j % 3;
                var row = j / 3;
                // On Letter with 36pt margins the client width is 540pt. (540 - 24) / 3 = 172, so
                // 172 wins over 180, and the columns start at x = 0, 184 and 368.
                var fitWidth = Math.Min(cardWidth, (page.GetClientSize().Width - 2 * spacing) / 3);

                var x = col * (fitWidth + spacing);
                // Rows step by 156pt (144 + 12), so they start at 0, 156, 312 and so on.
                var y = row * (cardHeight + spacing);

                DrawWaybill(graphics, waybill, x, y, fitWidth, cardHeight, options);
            }
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return await Task.FromResult(stream.ToArray());
    }

    /// <summary>
    /// Gives every item its own page, whatever the count. This method takes no options, so the card
    /// is drawn with default CarCardPdfOptions and the waybill with default WaybillPdfOptions.
    /// </summary>
    public async Task<byte[]> GenerateCarCardWithWaybillPdfAsync(
        IEnumerable<CarCardWithWaybill> carCardsWithWaybills,
        CancellationToken cancellationToken = default)
    {
        var items = carCardsWithWaybills.ToList();

        _logger.LogInformation("Generating combined PDF for {Count} car cards with waybills", items.Count);

        using var document = new PdfDocument();
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 36;

        var cardWidth = 252f;  // 3.5 inches
        var cardHeight = 180f; // 2.5 inches
        var waybillWidth = 180f;  // 2.5 inches
        var waybillHeight = 144f; // 2 inches

        foreach (var item in items)
        {
            var page = document.Pages.Add();
            var graphics = page.Graphics;

            // Draw car card on left
            await DrawCarCardAsync(graphics, item.CarCard, 0, 0, cardWidth, cardHeight, new CarCardPdfOptions(), cancellationToken);

            // Draw waybill on right (if exists)
            if (item.CurrentWaybill != null)
            {
                // Placed 36pt to the right of the 252pt card, so it spans x = 288 to 468 inside
                // the 540pt Letter client width. Items without a current waybill print the car
                // card alone.
                DrawWaybill(graphics, item.CurrentWaybill, cardWidth + 36, 0, waybillWidth, waybillHeight, new WaybillPdfOptions());
            }
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Draws one flowing list rather than a card grid: a heading block, column headers, a row per
    /// move in sequence order, then a totals line. The y cursor holds the next free vertical
    /// position, and each element advances it by a fixed amount.
    /// </summary>
    public async Task<byte[]> GenerateSwitchlistPdfAsync(
        Domain.Entities.RailCommand.SwitchList switchlist,
        SwitchlistPdfOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SwitchlistPdfOptions();

        _logger.LogInformation("Generating switchlist PDF for train {TrainSymbol}", switchlist.TrainSymbol);

        using var document = new PdfDocument();
        // Portrait gives a 288×432pt (4×6in) page with 18pt margins, leaving 252pt of drawing
        // width. Any other format uses Letter with 36pt margins.
        document.PageSettings.Size = options.Format == SwitchlistFormat.Portrait
            ? new SizeF(288f, 432f) // 4in x 6in
            : PdfPageSize.Letter;
        document.PageSettings.Margins.All = options.Format == SwitchlistFormat.Portrait ? 18 : 36;

        var page = document.Pages.Add();
        var graphics = page.Graphics;
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        float y = 0;
        // Measured on the first page and reused after page breaks. Every page is added under the
        // same settings.
        var pageWidth = page.GetClientSize().Width;

        // Title
        graphics.DrawString("SWITCHLIST - " + switchlist.TrainSymbol, titleFont, PdfBrushes.Black, new PointF(0, y));
        y += 24;

        // The optional heading lines advance y only when drawn, so absent fields leave no gap.
        if (!string.IsNullOrEmpty(switchlist.TrainName))
        {
            graphics.DrawString(switchlist.TrainName, headerFont, PdfBrushes.DarkBlue, new PointF(0, y));
            y += 18;
        }

        // Shown when either end is non-empty. Only a null end becomes "---". An empty string
        // passes through ?? unchanged and prints blank.
        if (!string.IsNullOrEmpty(switchlist.OriginLocation) || !string.IsNullOrEmpty(switchlist.TerminatingLocation))
        {
            var route = $"{switchlist.OriginLocation ?? "---"} → {switchlist.TerminatingLocation ?? "---"}";
            graphics.DrawString(route, bodyFont, PdfBrushes.Black, new PointF(0, y));
            y += 16;
        }

        if (switchlist.ScheduledDeparture.HasValue)
        {
            graphics.DrawString($"Departure: {switchlist.ScheduledDeparture.Value:hh\\:mm}", smallFont, PdfBrushes.Gray, new PointF(0, y));
            y += 14;
        }

        // Extra gap before the separator, added whether or not any optional line was drawn.
        y += 12;

        // Separator
        graphics.DrawLine(new PdfPen(PdfBrushes.Black, 1f), 0, y, pageWidth, y);
        y += 8;

        // Column headers
        float col1 = 0, col2 = 30, col3 = 60, col4 = 180, col5 = pageWidth - 20;
        graphics.DrawString("#", smallFont, PdfBrushes.Gray, new PointF(col1, y));
        graphics.DrawString("Type", smallFont, PdfBrushes.Gray, new PointF(col2, y));
        graphics.DrawString("Car", smallFont, PdfBrushes.Gray, new PointF(col3, y));
        graphics.DrawString("Location", smallFont, PdfBrushes.Gray, new PointF(col4, y));
        if (options.IncludeCheckboxes)
        {
            var headerCheckPen = new PdfPen(PdfBrushes.Gray, 1f);
            // The header tick is two short strokes, the same shape drawn inside the box of a
            // completed move.
            graphics.DrawLine(headerCheckPen, col5 + 1, y + 4, col5 + 4, y + 8);
            graphics.DrawLine(headerCheckPen, col5 + 4, y + 8, col5 + 9, y);
        }
        y += 14;

        graphics.DrawLine(new PdfPen(PdfBrushes.LightGray, 0.5f), 0, y, pageWidth, y);
        y += 6;

        // Switch moves
        foreach (var move in switchlist.Moves.OrderBy(m => m.SequenceNumber))
        {
            // Any move type other than Spot is labelled PULL and drawn in dark blue.
            var moveType = move.MoveType == Domain.Enums.RailCommand.SwitchMoveType.Spot ? "SPOT" : "PULL";
            var moveBrush = move.MoveType == Domain.Enums.RailCommand.SwitchMoveType.Spot ? PdfBrushes.DarkGreen : PdfBrushes.DarkBlue;

            graphics.DrawString(move.SequenceNumber.ToString(), bodyFont, PdfBrushes.Black, new PointF(col1, y));
            graphics.DrawString(moveType, bodyFont, moveBrush, new PointF(col2, y));
            graphics.DrawString(move.CarReportingMark, bodyFont, PdfBrushes.Black, new PointF(col3, y));

            var location = move.TrackDesignation ?? "---";
            graphics.DrawString(location, bodyFont, PdfBrushes.Black, new PointF(col4, y));

            if (options.IncludeCheckboxes)
            {
                // Every move gets an empty 12pt box, and only Completed moves get a tick inside
                // it.
                graphics.DrawRectangle(new PdfPen(PdfBrushes.Black, 0.5f), new RectangleF(col5, y, 12, 12));
                if (move.Status == Domain.Enums.RailCommand.SwitchMoveStatus.Completed)
                {
                    var checkPen = new PdfPen(PdfBrushes.Black, 1f);
                    graphics.DrawLine(checkPen, col5 + 2, y + 6, col5 + 5, y + 10);
                    graphics.DrawLine(checkPen, col5 + 5, y + 10, col5 + 10, y + 2);
                }
            }

            y += 18;

            // The check runs after the row is drawn. A new page starts once y passes the client
            // height minus 50pt, which is 670pt on Letter's 720pt client height. Column headers
            // are not repeated on the new page, and y restarts at 0.
            if (y > page.GetClientSize().Height - 50)
            {
                page = document.Pages.Add();
                graphics = page.Graphics;
                y = 0;
            }
        }

        // The closing line and summary go on whichever page the last move ended on.
        y += 12;
        graphics.DrawLine(new PdfPen(PdfBrushes.Black, 1f), 0, y, pageWidth, y);
        y += 8;

        // Summary
        var totalMoves = switchlist.Moves.Count;
        var completedMoves = switchlist.Moves.Count(m => m.Status == Domain.Enums.RailCommand.SwitchMoveStatus.Completed);
        graphics.DrawString($"Total Moves: {totalMoves} | Completed: {completedMoves}", smallFont, PdfBrushes.Gray, new PointF(0, y));

        using var stream = new MemoryStream();
        document.Save(stream);
        return await Task.FromResult(stream.ToArray());
    }

    /// <summary>
    /// Paints one car card into the rectangle (x, y, width, height). It draws a bordered background
    /// and a header band with the marks and road number. Below that come two-column body rows
    /// limited by a height budget, a footer pinned to the bottom edge, and an optional QR code in
    /// the bottom-right corner.
    /// </summary>
    private async Task DrawCarCardAsync(
        PdfGraphics graphics,
        CarCard carCard,
        float x,
        float y,
        float width,
        float height,
        CarCardPdfOptions options,
        CancellationToken cancellationToken)
    {
        // Determine background color
        var bgColor = options.Style == CarCardStyle.Classic ? ClassicYellow : new PdfColor(255, 255, 255);
        // Classic style pairs the yellow background with the blue header. Every other style gets
        // white with a dark grey header.
        var headerColor = options.Style == CarCardStyle.Classic ? HeaderBlue : new PdfColor(51, 51, 51);

        // Card border (red if foreign)
        var borderColor = carCard.IsForeign ? new PdfColor(192, 32, 32) : BorderBlack;
        // Foreign cards get a thicker border in the same red as the FOREIGN stamp below.
        var borderWidth = carCard.IsForeign ? 3f : 2f;

        // Draw card background
        graphics.DrawRectangle(new PdfPen(borderColor, borderWidth), new PdfSolidBrush(bgColor), x, y, width, height);

        // Draw header
        var headerHeight = 26f;
        graphics.DrawRectangle(new PdfSolidBrush(headerColor), x, y, width, headerHeight);

        var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 13, PdfFontStyle.Bold);
        var bodyFont   = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont  = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);

        graphics.DrawString(carCard.ReportingMarks, headerFont, PdfBrushes.White, new PointF(x + 8, y + 6));

        // Big reporting marks + road number on the right side of the header
        if (!string.IsNullOrWhiteSpace(carCard.RoadNumber))
        {
            var bigFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
            // The road number starts 8pt after the measured width of the marks, so it follows them
            // at any length.
            var marksWidth = headerFont.MeasureString(carCard.ReportingMarks).Width;
            graphics.DrawString(carCard.RoadNumber!, bigFont, PdfBrushes.White, new PointF(x + 8 + marksWidth + 8, y + 5));
        }

        // FOREIGN stamp under header (if applicable)
        if (carCard.IsForeign)
        {
            var stampFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Bold);
            var stampText = "FOREIGN";
            // The stamp box is the text width plus 8pt, right-aligned 6pt inside the card edge.
            // The text starts 4pt into the box, which leaves 4pt on each side.
            var stampWidth = stampFont.MeasureString(stampText).Width + 8;
            graphics.DrawRectangle(new PdfSolidBrush(new PdfColor(192, 32, 32)),
                x + width - stampWidth - 6, y + 5, stampWidth, 14);
            graphics.DrawString(stampText, stampFont, PdfBrushes.White,
                new PointF(x + width - stampWidth - 2, y + 7));
        }

        // Body rows.
        var contentY    = y + headerHeight + 6;
        // The right column starts halfway across the inner width. On a 252pt Standard card,
        // rightColW = (252 - 16) / 2 = 118, so the columns start at x + 8 and x + 126.
        var leftCol     = x + 8;
        var rightColW   = (width - 16) / 2;
        var rightColX   = x + rightColW + 8;
        // Each row is a 7pt label with its 9pt value 9pt below it. The budget subtracts the header
        // and 14pt of padding. A Standard card (180pt) gets floor(140 / 22) = 6 rows, Small
        // (144pt) gets 4, Large (153pt) 5 and Medium (360pt) 14.
        var rowHeight   = 22f;

        // How many rows fit below the header, never fewer than two.
        var rowBudget   = Math.Max(2, (int)Math.Floor((height - headerHeight - 14) / rowHeight));

        // Label above value helper.
        void DrawCardRow(string label, string value, float fx, float fy, PdfBrush? valueBrush = null)
        {
            graphics.DrawString(label, smallFont, PdfBrushes.Gray, new PointF(fx, fy));
            graphics.DrawString(value, bodyFont, valueBrush ?? PdfBrushes.Black, new PointF(fx, fy + 9));
        }

        // Rows are tried in a fixed priority order, and each drawn row uses one budget slot. The
        // first four are unconditional, so a Small card's budget of 4 is used up before the era
        // and return-empty rows.
        var rowIndex = 0;

        if (rowIndex < rowBudget)
        {
            DrawCardRow("CAR TYPE", carCard.CarTypeDescription, leftCol, contentY);
            // Blank optional values show an em dash rather than an empty slot.
            DrawCardRow("AAR", string.IsNullOrWhiteSpace(carCard.AarCarType) ? "—" : carCard.AarCarType, rightColX, contentY);
            contentY += rowHeight;
            rowIndex++;
        }

        if (rowIndex < rowBudget)
        {
            DrawCardRow("HOME ROAD", string.IsNullOrWhiteSpace(carCard.HomeRoad) ? "—" : carCard.HomeRoad, leftCol, contentY);
            // 0.# prints at most one decimal: 40.0 becomes "40 ft" and 40.5 stays "40.5 ft".
            DrawCardRow("LENGTH", carCard.LengthFeet.HasValue ? $"{carCard.LengthFeet:0.#} ft" : "—", rightColX, contentY);
            contentY += rowHeight;
            rowIndex++;
        }

        if (rowIndex < rowBudget)
        {
            // N0 drops decimals and adds culture-dependent group separators, e.g. 63000 prints as
            // 63,000 lb under an English culture.
            DrawCardRow("LT WT", carCard.LightWeightLbs.HasValue ? $"{carCard.LightWeightLbs:N0} lb" : "—", leftCol, contentY);
            DrawCardRow("LD LMT", carCard.CapacityLbs.HasValue ? $"{carCard.CapacityLbs:N0} lb" : "—", rightColX, contentY);
            contentY += rowHeight;
            rowIndex++;
        }

        if (rowIndex < rowBudget)
        {
            // Prefers the stored description, then the linked location's name, and shows "In
            // Transit" when both are null.
            var locationText = carCard.CurrentLocationDescription ?? carCard.CurrentLocation?.Name ?? "In Transit";
            DrawCardRow("LOCATION", locationText, leftCol, contentY);
            // Empty is green, OutOfService is red, and every other status is grey.
            var statusBrush = carCard.Status == CarCardStatus.Empty ? PdfBrushes.DarkGreen
                : carCard.Status == CarCardStatus.OutOfService ? PdfBrushes.Red
                : PdfBrushes.Gray;
            DrawCardRow("STATUS", carCard.Status.ToString(), rightColX, contentY, statusBrush);
            contentY += rowHeight;
            rowIndex++;
        }

        // The row is used when there is an era or the car is foreign. A foreign car with no era
        // and a zero per-diem charge still uses the slot and advances contentY, leaving a blank
        // row.
        if (rowIndex < rowBudget && (!string.IsNullOrEmpty(carCard.Era) || carCard.IsForeign))
        {
            if (!string.IsNullOrEmpty(carCard.Era))
            {
                DrawCardRow("ERA", carCard.Era!, leftCol, contentY);
            }
            if (carCard.IsForeign && carCard.PerDiemCharges > 0)
            {
                DrawCardRow("PER DIEM", $"${carCard.PerDiemCharges:0.00}/day", rightColX, contentY);
            }
            contentY += rowHeight;
            rowIndex++;
        }

        // "Return empty to …" row
        if (rowIndex < rowBudget && !string.IsNullOrWhiteSpace(carCard.EmptyReturn))
        {
            // Drawn inline rather than through DrawCardRow, with the same 9pt label-to-value
            // offset.
            graphics.DrawString("RETURN MTY TO", smallFont, PdfBrushes.Gray, new PointF(leftCol, contentY));
            graphics.DrawString(carCard.EmptyReturn, bodyFont,  PdfBrushes.Black, new PointF(leftCol, contentY + 9));
            contentY += rowHeight;
            rowIndex++;
        }

        // Footer metadata — cycle count + last-moved date.  Always pinned to
        // the card bottom so it falls outside the body budget.
        if (carCard.TotalCycles > 0 || carCard.LastMovedAt.HasValue)
        {
            // Empty parts are filtered out before joining. A card with 12 cycles and no move date
            // prints just "12 cycles", and with both parts present they are separated by a spaced
            // dot.
            var footerLeft  = leftCol;
            var footerText  = string.Join("  ·  ", new[]
            {
                carCard.TotalCycles > 0 ? $"{carCard.TotalCycles} cycles" : string.Empty,
                carCard.LastMovedAt.HasValue ? $"last {carCard.LastMovedAt:yyyy-MM-dd}" : string.Empty,
            }.Where(s => !string.IsNullOrEmpty(s)));

            // Positioned 10pt up from the card's bottom edge rather than from contentY.
            graphics.DrawString(footerText, tinyFont, PdfBrushes.Gray,
                new PointF(footerLeft, y + height - 10));
        }

        // QR code (rolling stock id for mobile scan)
        if (options.IncludeQrCode && carCard.RollingStockId.HasValue)
        {
            try
            {
                // The code is generated from the rolling-stock id. An empty byte array is treated
                // as nothing to draw.
                var qrBytes = _qrCodeService.GenerateQrCodePng(carCard.RollingStockId.Value, false, 4);
                if (qrBytes.Length > 0)
                {
                    // A 40pt square inset 8pt from the right and bottom edges. On a Standard card
                    // at (0, 0) it covers x 204–244 and y 132–172.
                    var qrSize = 40f;
                    var qrX = x + width - qrSize - 8;
                    var qrY = y + height - qrSize - 8;
                    using var qrStream = new MemoryStream(qrBytes);
                    var qrImage = new PdfBitmap(qrStream);
                    graphics.DrawImage(qrImage, qrX, qrY, qrSize, qrSize);
                }
            }
            catch (Exception ex)
            {
                // Any failure in QR generation or drawing is logged and swallowed, so the rest of
                // this card and all later cards still render.
                _logger.LogWarning(ex, "Skipping QR code on car card {CarCardId}: rolling-stock link unavailable or QR generation failed",
                    carCard.Id);
            }
        }
    }

    /// <summary>
    /// Paints one waybill card: a green background, a 20pt blue header with "WAYBILL" and a load
    /// label, then FROM/TO/COMMODITY rows. When asked, it adds a compact list of every step.
    /// </summary>
    private void DrawWaybill(
        PdfGraphics graphics,
        Waybill waybill,
        float x,
        float y,
        float width,
        float height,
        WaybillPdfOptions options)
    {
        // Waybill styling - green card
        var bgColor = ClassicGreen;
        var borderColor = BorderBlack;

        graphics.DrawRectangle(new PdfPen(borderColor, 1.5f), new PdfSolidBrush(bgColor), x, y, width, height);

        // Smaller header
        var headerHeight = 20f;
        graphics.DrawRectangle(new PdfSolidBrush(HeaderBlue), x, y, width, headerHeight);

        var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);

        graphics.DrawString("WAYBILL", headerFont, PdfBrushes.White, new PointF(x + 4, y + 4));

        // Current step, falling back to the waybill's own fields
        var step = waybill.CurrentStep;
        // Each value falls back from the current step to the waybill's own field, then to "---".
        var originName      = step?.OriginIndustry?.Name ?? waybill.OriginIndustry?.Name ?? "---";
        var destinationName = step?.DestinationIndustry?.Name ?? waybill.DestinationIndustry?.Name ?? "---";
        var commodity       = step?.Commodity ?? waybill.Commodity ?? "---";
        // Prints LOADED only for a current step explicitly marked loaded. A null step or an
        // unloaded one prints EMPTY.
        var loadLabel       = step?.IsLoaded == true ? "LOADED" : "EMPTY";
        var routeVia        = step?.RouteVia;

        // Right-aligned in yellow, 8pt from the card's right edge, using the measured label width.
        var statusWidth = headerFont.MeasureString(loadLabel, null).Width;
        graphics.DrawString(loadLabel, headerFont, PdfBrushes.Yellow,
            new PointF(x + width - statusWidth - 8, y + 4));

        var contentY     = y + headerHeight + 6;
        var leftCol      = x + 4;

        // Captures contentY and advances it: 8pt from label to value, then 14pt after the value,
        // 22pt per row. Starting at y + 26, three rows end at y + 92, or at y + 114 when VIA is
        // drawn.
        void drawRow(string label, string text)
        {
            graphics.DrawString(label, smallFont, PdfBrushes.Gray, new PointF(leftCol, contentY));
            contentY += 8;
            graphics.DrawString(text, bodyFont, PdfBrushes.Black, new PointF(leftCol, contentY));
            contentY += 14;
        }

        drawRow("FROM:", originName);
        drawRow("TO:", destinationName);
        drawRow("COMMODITY:", commodity);
        if (!string.IsNullOrWhiteSpace(routeVia))
            drawRow("VIA:", routeVia);

        // Historical steps — compact list when caller asks
        if (options.ShowAllCycles)
        {
            // Drops soft-deleted steps (DeletedAt set) and orders the rest by StepNumber. A null
            // Steps collection leaves allSteps null, which the pattern below treats like an empty
            // list.
            var allSteps = waybill.Steps?
                .Where(s => !s.DeletedAt.HasValue)
                .OrderBy(s => s.StepNumber)
                .ToList();

            if (allSteps is { Count: > 0 })
            {
                contentY += 4;
                graphics.DrawLine(new PdfPen(PdfBrushes.Gray, 0.5f), x + 4, contentY, x + width - 4, contentY);
                contentY += 6;

                graphics.DrawString("ALL STEPS", smallFont, PdfBrushes.Gray, new PointF(leftCol, contentY));
                contentY += 8;

                foreach (var s in allSteps)
                {
                    // The step matching CurrentStepNumber is highlighted in dark blue and the
                    // others are grey.
                    var stepBrush = s.StepNumber == waybill.CurrentStepNumber
                        ? PdfBrushes.DarkBlue
                        : PdfBrushes.DarkGray;
                    var load = s.IsLoaded ? "L" : "E";
                    var origin = s.OriginIndustry?.Name ?? "---";
                    var dest   = s.DestinationIndustry?.Name ?? "---";
                    var extra  = string.IsNullOrWhiteSpace(s.Commodity) ? "" : $" · {s.Commodity}";
                    // For example, loaded step 2 with a commodity reads "2. [L] origin →
                    // destination · commodity". A missing industry prints "---".
                    var line   = $"{s.StepNumber}. [{load}] {origin} → {dest}{extra}";
                    graphics.DrawString(line, smallFont, stepBrush, new PointF(leftCol, contentY));
                    contentY += 9;

                    // The check runs after each line is drawn, so the line that crosses the limit
                    // still prints. On a 144pt card without VIA, the list heading ends at y + 110
                    // and lines land at 110, 119 and 128. The loop stops after the third, since
                    // 137 > 134.
                    if (contentY > y + height - 10) break;
                }
            }
        }
    }

    // ─── Paperwork AAR forms (drawn at drop time) ──────────────────────────

    public Task<byte[]> GenerateBadOrderSlipPdfAsync(
        IEnumerable<BadOrderOverlay> overlays,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            overlays,
            options,
            DrawBadOrderSlip,
            "Bad Order slips",
            cancellationToken);

    /// <summary>
    /// Like the other form generators here, this only pairs the shared grid renderer with its draw
    /// routine and a label for the log.
    /// </summary>
    public Task<byte[]> GenerateEmptyCarOrdersPdfAsync(
        IEnumerable<EmptyCarOrder> orders,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            orders,
            options,
            DrawEmptyCarOrder,
            "Empty Car Orders",
            cancellationToken);

    public Task<byte[]> GenerateSpecialWaybillsPdfAsync(
        IEnumerable<SpecialWaybill> waybills,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            waybills,
            options,
            DrawSpecialWaybill,
            "Special Waybills",
            cancellationToken);

    public Task<byte[]> GenerateUnitTrainCardsPdfAsync(
        IEnumerable<UnitTrain> unitTrains,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            unitTrains,
            options,
            DrawUnitTrainCard,
            "Unit Train cards",
            cancellationToken);

    public Task<byte[]> GenerateMineBlockCardsPdfAsync(
        IEnumerable<MineBlockCard> blocks,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            blocks,
            options,
            DrawMineBlockCard,
            "Mine Block cards",
            cancellationToken);

    public Task<byte[]> GenerateLocomotiveCardsPdfAsync(
        IEnumerable<LocomotiveCard> locos,
        CarCardPdfOptions? options = null,
        CancellationToken cancellationToken = default)
        => GeneratePaperworkPdfAsync(
            locos,
            options,
            DrawLocomotiveCard,
            "Locomotive cards",
            cancellationToken);

    /// <summary>
    /// Generic grid renderer for paperwork AAR forms — the size/columns/spacing
    /// from <paramref name="options"/> are honored, callers plug in per-form
    /// drawing logic via <paramref name="drawDelegate"/>.
    /// </summary>
    private Task<byte[]> GeneratePaperworkPdfAsync<T>(
        IEnumerable<T> items,
        CarCardPdfOptions? options,
        Action<PdfGraphics, T, float, float, float, float> drawDelegate,
        string itemLabel,
        CancellationToken cancellationToken)
    {
        options ??= new CarCardPdfOptions();
        var itemList = items.ToList();

        var layout = ResolveCardLayout(options.Size);
        // As for car cards, an explicit CardsPerPage wins over the size default, and the layout's
        // Rows value is not consulted.
        var perPage = options.CardsPerPage ?? layout.DefaultCardsPerPage;

        _logger.LogInformation(
            "Generating PDF for {Count} {Kind} (size={Size}, {Width}x{Height}pt, {PerPage}/page)",
            itemList.Count, itemLabel, options.Size, layout.WidthPt, layout.HeightPt, perPage);

        using var document = new PdfDocument();
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Margins.All = 36;

        // i steps directly by perPage, and j fills the slots left to right, then down, as in the
        // car-card grid. Nothing is awaited, so the bytes are returned in a completed task.
        for (int i = 0; i < itemList.Count; i += perPage)
        {
            var page = document.Pages.Add();
            var graphics = page.Graphics;
            for (int j = 0; j < perPage && (i + j) < itemList.Count; j++)
            {
                var col = j % layout.Columns;
                var row = j / layout.Columns;
                var x = col * (layout.WidthPt + layout.SpacingPt);
                var y = row * (layout.HeightPt + layout.SpacingPt);
                // Each draw routine gets the slot's top-left corner and the card size, and
                // positions all its content relative to them.
                drawDelegate(graphics, itemList[i + j], x, y, layout.WidthPt, layout.HeightPt);
            }
        }

        using var stream = new MemoryStream();
        document.Save(stream);
        return Task.FromResult(stream.ToArray());
    }

    /// <summary>
    /// A manila slip with a 4pt red stripe down the left edge. Text starts at x + 12 to clear the
    /// stripe, and fields sit at fixed offsets from the card top.
    /// </summary>
    private void DrawBadOrderSlip(PdfGraphics g, BadOrderOverlay o,
        float x, float y, float w, float h)
    {
        g.DrawRectangle(new PdfPen(BorderBlack, 1.5f), new PdfSolidBrush(ManilaBackground), x, y, w, h);
        g.DrawRectangle(new PdfSolidBrush(StripeRed), x, y, 4, h);

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        float left = x + 12;

        g.DrawString("BAD ORDER", titleFont, new PdfSolidBrush(StripeRed), new PointF(left, y + 6));
        // The marks are used only when the card and its marks exist and are non-empty. A null road
        // number interpolates as empty and Trim removes the trailing space. Otherwise "(car)" is
        // shown.
        var carLabel = o.CarCard?.ReportingMarks is { Length: > 0 } rm
            ? $"{rm} {o.CarCard.RoadNumber}".Trim()
            : "(car)";
        g.DrawString(carLabel, bodyFont, PdfBrushes.Black, new PointF(left, y + 28));

        float row = y + 48;
        g.DrawString("REASON", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(o.Reason ?? "—", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));

        row += 30;
        g.DrawString("DISCOVERED", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(o.DiscoveredAt.ToString("yyyy-MM-dd HH:mm"), smallFont, PdfBrushes.Black, new PointF(left, row + 10));

        row += 24;
        // An uncleared slip, with a null ClearedAt, prints the active out-of-service status in red
        // in place of the clear time.
        if (o.ClearedAt is DateTime cleared)
        {
            g.DrawString("CLEARED", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString(cleared.ToString("yyyy-MM-dd HH:mm"), smallFont, PdfBrushes.DarkGreen, new PointF(left, row + 10));
        }
        else
        {
            g.DrawString("STATUS", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString("ACTIVE — OUT OF SERVICE", smallFont, new PdfSolidBrush(StripeRed), new PointF(left, row + 10));
        }

        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        // The public id sits 10pt above the bottom edge, the footer position every form uses.
        g.DrawString(o.PublicId, tinyFont, PdfBrushes.Gray, new PointF(left, y + h - 10));
    }

    /// <summary>
    /// A white card with a blue stripe. The requested car type and its quantity share the largest
    /// type on one line, and the quantity starts 50pt from the right edge (e.g. "×3").
    /// </summary>
    private void DrawEmptyCarOrder(PdfGraphics g, EmptyCarOrder o,
        float x, float y, float w, float h)
    {
        g.DrawRectangle(new PdfPen(BorderBlack, 1.5f), new PdfSolidBrush(new PdfColor(255, 255, 255)), x, y, w, h);
        g.DrawRectangle(new PdfSolidBrush(StripeBlue), x, y, 4, h);

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        var bigFont = new PdfStandardFont(PdfFontFamily.Helvetica, 20, PdfFontStyle.Bold);

        float left = x + 12;
        g.DrawString("EMPTY CAR ORDER", titleFont, new PdfSolidBrush(StripeBlue), new PointF(left, y + 6));

        float row = y + 32;
        g.DrawString("CAR TYPE", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(o.CarTypeRequested, bigFont, PdfBrushes.Black, new PointF(left, row + 8));
        g.DrawString($"×{o.Quantity}", bigFont, new PdfSolidBrush(StripeBlue), new PointF(x + w - 50, row + 8));

        row += 44;
        g.DrawString("FOR", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(o.RequestingIndustry?.Name ?? "(industry)", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));

        row += 28;
        g.DrawString("REQUESTED", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(o.RequestedAt.ToString("yyyy-MM-dd"), smallFont, PdfBrushes.Black, new PointF(left, row + 10));

        // The fulfilled date, or PENDING, goes in a second column 100pt right of the margin on the
        // REQUESTED row.
        if (o.FulfilledAt is DateTime fulfilled)
        {
            g.DrawString("FULFILLED", labelFont, PdfBrushes.Gray, new PointF(left + 100, row));
            g.DrawString(fulfilled.ToString("yyyy-MM-dd"), smallFont, PdfBrushes.DarkGreen, new PointF(left + 100, row + 10));
        }
        else
        {
            g.DrawString("STATUS", labelFont, PdfBrushes.Gray, new PointF(left + 100, row));
            g.DrawString("PENDING", smallFont, new PdfSolidBrush(StripeBlue), new PointF(left + 100, row + 10));
        }

        // Notes add a row only when non-blank, placed at y + 132 (32 + 44 + 28 + 28).
        if (!string.IsNullOrWhiteSpace(o.Notes))
        {
            row += 28;
            g.DrawString("NOTES", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString(o.Notes!, smallFont, PdfBrushes.Black, new PointF(left, row + 10));
        }

        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        g.DrawString(o.PublicId, tinyFont, PdfBrushes.Gray, new PointF(left, y + h - 10));
    }

    private void DrawSpecialWaybill(PdfGraphics g, SpecialWaybill sw,
        float x, float y, float w, float h)
    {
        g.DrawRectangle(new PdfPen(BorderBlack, 1.5f), new PdfSolidBrush(ClassicGreen), x, y, w, h);

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 13, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        var bigStampFont = new PdfStandardFont(PdfFontFamily.Helvetica, 32, PdfFontStyle.Bold);

        float left = x + 8;
        g.DrawString("SPECIAL WAYBILL", titleFont, new PdfSolidBrush(HeaderBlue), new PointF(left, y + 6));

        // Diagonal red "SPECIAL" stamp
        var stampBrush = new PdfSolidBrush(new PdfColor(255, 90, 90));
        // The stamp is drawn between Save and Restore. The origin moves to the card centre and
        // rotates by -25 degrees. The text is shifted left by half its measured width and up 16pt
        // to centre it on that point. Restore returns the graphics state, so later text is upright
        // at normal coordinates. Drawn first, the stamp lies under the fields.
        g.Save();
        g.TranslateTransform(x + w / 2, y + h / 2);
        g.RotateTransform(-25);
        g.DrawString("SPECIAL", bigStampFont, stampBrush, new PointF(-bigStampFont.MeasureString("SPECIAL").Width / 2, -16));
        g.Restore();

        // Same car-label rule as the bad-order slip: marks plus an optional road number, otherwise
        // "(car)".
        var carLabel = sw.CarCard?.ReportingMarks is { Length: > 0 } rm
            ? $"{rm} {sw.CarCard.RoadNumber}".Trim()
            : "(car)";
        float row = y + 30;
        g.DrawString("CAR", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(carLabel, bodyFont, PdfBrushes.Black, new PointF(left, row + 10));

        row += 26;
        // FROM and TO share a row, with TO starting half the card width to the right. A null
        // origin reads "(current)" and a null destination "(open)".
        g.DrawString("FROM", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(sw.OriginIndustry?.Name ?? "(current)", smallFont, PdfBrushes.Black, new PointF(left, row + 10));
        g.DrawString("TO", labelFont, PdfBrushes.Gray, new PointF(left + w / 2, row));
        g.DrawString(sw.DestinationIndustry?.Name ?? "(open)", smallFont, PdfBrushes.Black, new PointF(left + w / 2, row + 10));

        row += 24;
        // COMMODITY and REASON share the next row. Each is printed only when non-blank, and the
        // row position stays fixed either way.
        if (!string.IsNullOrWhiteSpace(sw.Commodity))
        {
            g.DrawString("COMMODITY", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString(sw.Commodity!, smallFont, PdfBrushes.Black, new PointF(left, row + 10));
        }
        if (!string.IsNullOrWhiteSpace(sw.Reason))
        {
            g.DrawString("REASON", labelFont, PdfBrushes.Gray, new PointF(left + w / 2, row));
            g.DrawString(sw.Reason!, smallFont, PdfBrushes.Black, new PointF(left + w / 2, row + 10));
        }

        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        // The footer ends with the completion date when CompletedAt is set, otherwise with ACTIVE.
        var footerText = sw.CompletedAt is DateTime cd
            ? $"{sw.PublicId}  ·  issued {sw.IssuedAt:yyyy-MM-dd}  ·  completed {cd:yyyy-MM-dd}"
            : $"{sw.PublicId}  ·  issued {sw.IssuedAt:yyyy-MM-dd}  ·  ACTIVE";
        g.DrawString(footerText, tinyFont, PdfBrushes.Gray, new PointF(left, y + h - 10));
    }

    private void DrawUnitTrainCard(PdfGraphics g, UnitTrain ut,
        float x, float y, float w, float h)
    {
        // Dark header band, white body, car count in the corner.
        g.DrawRectangle(new PdfPen(BorderBlack, 1.5f), new PdfSolidBrush(new PdfColor(255, 255, 255)), x, y, w, h);

        var headerH = 32f;
        g.DrawRectangle(new PdfSolidBrush(UnitTrainHeader), x, y, w, headerH);

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var bigFont = new PdfStandardFont(PdfFontFamily.Helvetica, 24, PdfFontStyle.Bold);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

        g.DrawString(ut.Name, titleFont, PdfBrushes.White, new PointF(x + 10, y + 8));

        // The count is right-aligned 12pt inside the card within the dark header. The CARS label
        // below the header, at x + w - 70, sits under it.
        var carCount = ut.CarCount.ToString();
        var carCountWidth = bigFont.MeasureString(carCount).Width;
        g.DrawString(carCount, bigFont, PdfBrushes.White,
            new PointF(x + w - carCountWidth - 12, y + 2));

        float left = x + 10;
        float row = y + headerH + 8;
        g.DrawString("CARS", labelFont, PdfBrushes.Gray, new PointF(x + w - 70, row));

        g.DrawString("ORIGIN", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(ut.OriginIndustry?.Name ?? "(origin)", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));
        row += 26;

        g.DrawString("DESTINATION", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(ut.DestinationIndustry?.Name ?? "(destination)", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));
        row += 26;

        // Commodity is optional. Without it, the release line moves up one 26pt row.
        if (!string.IsNullOrWhiteSpace(ut.Commodity))
        {
            g.DrawString("COMMODITY", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString(ut.Commodity!, bodyFont, PdfBrushes.Black, new PointF(left, row + 10));
            row += 26;
        }

        // A set BlockReleaseAt prints the release time in green. Otherwise the card shows a red
        // held status.
        if (ut.BlockReleaseAt is DateTime released)
        {
            g.DrawString("RELEASED", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString(released.ToString("yyyy-MM-dd HH:mm"), smallFont, PdfBrushes.DarkGreen, new PointF(left, row + 10));
        }
        else
        {
            g.DrawString("STATUS", labelFont, PdfBrushes.Gray, new PointF(left, row));
            g.DrawString("HELD — NOT RELEASED", smallFont, new PdfSolidBrush(StripeRed), new PointF(left, row + 10));
        }

        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        g.DrawString(ut.PublicId, tinyFont, PdfBrushes.Gray, new PointF(left, y + h - 10));
    }

    private void DrawMineBlockCard(PdfGraphics g, MineBlockCard mb,
        float x, float y, float w, float h)
    {
        // Bold commodity stamp + block ID, terse layout.
        g.DrawRectangle(new PdfPen(BorderBlack, 4), new PdfSolidBrush(new PdfColor(255, 255, 255)), x, y, w, h);

        var bigFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var blockIdFont = new PdfStandardFont(PdfFontFamily.Helvetica, 20, PdfFontStyle.Bold);

        float left = x + 12;
        // A blank commodity prints as COAL. Any other value is upper-cased with the invariant
        // culture, so the stamp does not vary with the current culture.
        var commodityStamp = string.IsNullOrWhiteSpace(mb.Commodity)
            ? "COAL"
            : mb.Commodity!.ToUpperInvariant();
        g.DrawString(commodityStamp, bigFont, PdfBrushes.Black, new PointF(left, y + 8));
        g.DrawString(mb.BlockIdentifier, blockIdFont, PdfBrushes.Black, new PointF(left, y + 30));

        float row = y + 64;
        g.DrawString("MINE", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(mb.MineIndustry?.Name ?? "(mine)", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));
        row += 26;

        g.DrawString("CAR TYPE", labelFont, PdfBrushes.Gray, new PointF(left, row));
        g.DrawString(mb.CarType ?? "—", bodyFont, PdfBrushes.Black, new PointF(left, row + 10));

        // CARS shares the CAR TYPE row, half the card width to the right.
        g.DrawString("CARS", labelFont, PdfBrushes.Gray, new PointF(left + w / 2, row));
        g.DrawString(mb.CarCount.ToString(), bodyFont, PdfBrushes.Black, new PointF(left + w / 2, row + 10));

        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        g.DrawString(mb.PublicId, tinyFont, PdfBrushes.Gray, new PointF(left, y + h - 10));
    }

    private void DrawLocomotiveCard(PdfGraphics g, LocomotiveCard lc,
        float x, float y, float w, float h)
    {
        // Black card, white text, DCC address highlighted big.
        g.DrawRectangle(new PdfPen(BorderBlack, 1.5f), new PdfSolidBrush(LocoBlack), x, y, w, h);

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
        var bigDccFont = new PdfStandardFont(PdfFontFamily.Courier, 22, PdfFontStyle.Bold);
        var classFont   = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
        var labelFont   = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var bodyFont    = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var smallFont   = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
        var whiteBrush  = new PdfSolidBrush(LocoWhite);
        var dimBrush    = new PdfSolidBrush(new PdfColor(180, 180, 180));

        float left = x + 10;
        // A blank road number leaves the marks alone, with no trailing space.
        var roadLabel = string.IsNullOrWhiteSpace(lc.RoadNumber)
            ? lc.ReportingMarks
            : $"{lc.ReportingMarks} {lc.RoadNumber}";
        g.DrawString(roadLabel, titleFont, whiteBrush, new PointF(left, y + 6));

        float row = y + 30;
        g.DrawString("DCC ADDR", labelFont, dimBrush, new PointF(left, row));
        // A null DCC address prints "----". The address and channel use 22pt bold Courier, and the
        // channel appears 100pt to the right only when present.
        g.DrawString(lc.DccAddress?.ToString() ?? "----", bigDccFont, whiteBrush, new PointF(left, row + 8));
        if (lc.DccChannel is int chan)
        {
            g.DrawString("CH", labelFont, dimBrush, new PointF(left + 100, row));
            g.DrawString(chan.ToString(), bigDccFont, whiteBrush, new PointF(left + 100, row + 8));
        }
        // Advances 42pt past the tall DCC line whether or not a channel was drawn.
        row += 42;

        // Each optional row below advances the cursor only when it is drawn, so missing fields
        // leave no gaps.
        if (!string.IsNullOrWhiteSpace(lc.LocomotiveClass))
        {
            g.DrawString("CLASS", labelFont, dimBrush, new PointF(left, row));
            g.DrawString(lc.LocomotiveClass!, classFont, whiteBrush, new PointF(left, row + 10));
            row += 26;
        }

        if (!string.IsNullOrWhiteSpace(lc.NormalAssignment))
        {
            g.DrawString("ASSIGNMENT", labelFont, dimBrush, new PointF(left, row));
            g.DrawString(lc.NormalAssignment!, bodyFont, whiteBrush, new PointF(left, row + 10));
            row += 24;
        }

        if (!string.IsNullOrWhiteSpace(lc.AssignedTrainSymbol))
        {
            g.DrawString("ON TRAIN", labelFont, dimBrush, new PointF(left, row));
            g.DrawString(lc.AssignedTrainSymbol!, bodyFont, new PdfSolidBrush(new PdfColor(255, 220, 90)), new PointF(left, row + 10));
            row += 24;
        }

        if (!string.IsNullOrWhiteSpace(lc.FunctionMap))
        {
            g.DrawString("FN MAP", labelFont, dimBrush, new PointF(left, row));
            // Truncate long function maps to keep the card footprint stable.
            var preview = lc.FunctionMap!.Length > 60
                ? lc.FunctionMap[..57] + "…"
                : lc.FunctionMap;
            // Maps longer than 60 characters keep their first 57 plus an ellipsis, 58 characters
            // in all. A 75-character map prints 57 characters and "…".
            g.DrawString(preview, smallFont, dimBrush, new PointF(left, row + 10));
        }

        var padTinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 6);
        // The public id uses the dim grey brush, since the card background is black.
        g.DrawString(lc.PublicId, padTinyFont, dimBrush, new PointF(left, y + h - 10));
    }
}
