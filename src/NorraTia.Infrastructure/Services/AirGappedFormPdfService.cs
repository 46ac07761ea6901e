/*
 * Renders blank railroad operating forms as PDF bytes for filling in by hand, using Syncfusion for
 * layout and QRCoder for QR images. Each generator creates a Letter document with 36-point margins
 * and adds pages. A private Draw method lays out each form with a running y cursor in points,
 * growing downward from the client-area origin. The document is saved to a MemoryStream and its
 * bytes are returned through Task.FromResult. Every form carries a serial made from the first six
 * hex digits of the session id plus a number, printed in grey and encoded by GenerateFormQrPng.
 * The packet method calls the single-form generators in a fixed order and merges their output.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Generates air-gapped form PDFs using Syncfusion PDF: QR codes on forms are generated server-side via QRCoder.
/// The forms leave blank space for handwritten completion.
/// </summary>
public sealed class AirGappedFormPdfService : IAirGappedFormPdfService
{
    private readonly ILogger<AirGappedFormPdfService> _logger;

    public AirGappedFormPdfService(ILogger<AirGappedFormPdfService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<byte[]> GenerateTrainOrderFormsPdfAsync(TrainOrderFormRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating {Count} Train Order forms for session {SessionId}", request.FormCount, request.SessionId);

        // The using declaration disposes the document at method exit. MemoryStream.ToArray copies
        // the saved bytes out first, so the returned array does not depend on the disposed
        // document or stream.
        using var doc = new PdfDocument();
        doc.PageSettings.Size = PdfPageSize.Letter;
        doc.PageSettings.Margins.All = 36;

        var formsPerPage = 2;
        // The "N" format gives 32 hex digits without hyphens, so a session id beginning 3f2a9c1b
        // yields "3F2A9C". The Track Warrant, Game Clock and Yard generators use the same serial
        // prefix.
        var serialBase = request.SessionId.ToString("N").Substring(0, 6).ToUpperInvariant();
        // Each pass adds one page and draws up to two forms on it. For FormCount 5, pages start at
        // i = 0, 2 and 4, and the last page holds a single form. A FormCount of zero or less adds
        // no pages.
        for (int i = 0; i < request.FormCount; i += formsPerPage)
        {
            var page = doc.Pages.Add();
            var graphics = page.Graphics;
            var pw = page.GetClientSize().Width;
            var ph = page.GetClientSize().Height;
            // Half the client height minus 12, with the second form offset by formHeight + 24. The
            // second form therefore starts at ph/2 + 12 and ends exactly at ph, leaving a 24-point
            // gap between the two forms.
            var formHeight = ph / 2 - 12;

            for (int j = 0; j < formsPerPage && i + j < request.FormCount; j++)
            {
                // The order number is StartingOrderNumber plus the form's overall index, so
                // numbering runs on across pages. For example, start 100 gives 100 and 101 on page
                // one and 102 on page two.
                var orderNum = request.StartingOrderNumber + i + j;
                // D4 pads to at least four digits, so 7 becomes 0007. Numbers above 9999 print in
                // full, so serial length can grow.
                var serial = $"RSP-FORM-TO-{serialBase}-{orderNum:D4}";
                var yOff = j * (formHeight + 24);
                // With IncludeForm31 set, forms whose index is at least FormCount / 2 get the Form
                // 31 title. Because of integer division, FormCount 5 gives a threshold of 2, so
                // indexes 2–4 (three of five) become Form 31. Without the flag, every form is Form
                // 19.
                var formType = request.IncludeForm31 && (i + j) >= (request.FormCount / 2)
                    ? "FORM 31 — CLEARANCE" : "FORM 19 — TRAIN ORDER";

                DrawTrainOrderForm(graphics, pw, formHeight, yOff, orderNum, serial, formType, request);
            }
        }

        using var ms = new MemoryStream();
        doc.Save(ms);
        return Task.FromResult(ms.ToArray());
    }

    /// <summary>
    /// Draws one train order form inside the band from yOff to yOff + formHeight. The header and
    /// addressing lines come from the top. The ruled message area fills the middle, and the
    /// signature block is pinned 52 points above the band's bottom.
    /// </summary>
    private void DrawTrainOrderForm(PdfGraphics g, float pw, float formHeight, float yOff,
        int orderNum, string serial, string formType, TrainOrderFormRequest request)
    {
        // Only an exact, case-sensitive match on "steam" selects the brown header and yellow body.
        // Any other value, including null, gets the navy header and white body.
        var headerColor = request.EraCode == "steam" ? HeaderBrown : HeaderNavy;
        var bodyColor = request.EraCode == "steam" ? FormYellow : new PdfColor(255, 255, 255);
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14, PdfFontStyle.Bold);
        var subFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var serialFont = new PdfStandardFont(PdfFontFamily.Courier, 7);

        // The filled, bordered body is drawn first so that every later element paints on top of
        // it.
        g.DrawRectangle(new PdfPen(new PdfColor(0, 0, 0), 2), new PdfSolidBrush(bodyColor), 0, yOff, pw, formHeight);

        var headerHeight = 32f;
        g.DrawRectangle(new PdfSolidBrush(headerColor), 0, yOff, pw, headerHeight);
        g.DrawString(formType, titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(8, yOff + 8));
        var orderLabel = $"ORDER No. {orderNum}";
        var orderLabelWidth = titleFont.MeasureString(orderLabel).Width;
        // The order label is right-aligned to end 50 points from the right edge. This leaves room
        // for the 28-point QR image drawn at pw − 30.
        g.DrawString(orderLabel, titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(pw - orderLabelWidth - 50, yOff + 8));

        // A new QR image is generated for each form. An empty array means generation failed, and
        // the form is then drawn without an image.
        var qrPng = GenerateFormQrPng(serial);
        if (qrPng.Length > 0)
        {
            using var qrMs = new MemoryStream(qrPng);
            var bitmap = new PdfBitmap(qrMs);
            g.DrawImage(bitmap, pw - 30, yOff + 2, 28, 28);
        }

        var yPos = yOff + headerHeight + 8;

        g.DrawString(request.RailroadName.ToUpperInvariant(), subFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, yPos));
        var dateStr = request.SessionDate.ToString("MMMM d, yyyy");
        g.DrawString(dateStr, bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw - bodyFont.MeasureString(dateStr).Width - 8, yPos));
        yPos += 16;

        g.DrawString($"Station: {request.StationName}", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, yPos));
        g.DrawString($"Layout: {request.LayoutName}", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw / 2, yPos));
        yPos += 16;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, yPos, pw, yPos);
        yPos += 8;

        g.DrawString("TO:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 30, yPos + 12, pw / 2 - 8, yPos + 12);
        g.DrawString("AT:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw / 2, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), pw / 2 + 22, yPos + 12, pw - 8, yPos + 12);

        yPos += 22;
        // Fits 18-point rules between the cursor and 60 points above the band's bottom, truncating
        // any remainder. With a 720-point client height, formHeight is 348. For the first form
        // yPos reaches 102 here, so (348 − 102 − 60) / 18 = 10.3 gives 10 rules. A negative result
        // draws none.
        var lineCount = (int)((yOff + formHeight - yPos - 60) / 18);
        for (int i = 0; i < lineCount; i++)
        {
            g.DrawLine(new PdfPen(RuleGray, 0.5f), 8, yPos, pw - 8, yPos);
            yPos += 18;
        }

        // The cursor is re-anchored to the band's bottom rather than continuing from the last
        // rule. The last rule always sits at least 60 points above the bottom, so it stays clear
        // of this separator at 52.
        yPos = yOff + formHeight - 52;
        g.DrawLine(new PdfPen(PdfBrushes.Black, 0.5f), 0, yPos, pw, yPos);
        yPos += 6;

        // The label and rule x positions are fixed numbers sized for a portrait Letter client
        // width of about 540 points. Only the right-most rules stretch to pw − 8.
        g.DrawString("TIME ISSUED:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 75, yPos + 10, 170, yPos + 10);

        g.DrawString("DISPATCHER:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(180, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 245, yPos + 10, 370, yPos + 10);

        g.DrawString("OPERATOR:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(380, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 440, yPos + 10, pw - 8, yPos + 10);

        yPos += 18;
        g.DrawString("MADE COMPLETE AT:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 110, yPos + 10, 200, yPos + 10);

        g.DrawString("REPEATED BY:", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(210, yPos));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 278, yPos + 10, 370, yPos + 10);

        // The serial is right-aligned 8 points in and 12 points above the form's bottom edge,
        // below the signature rows.
        g.DrawString(serial, serialFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(pw - serialFont.MeasureString(serial).Width - 8, yOff + formHeight - 12));
    }

    /// <inheritdoc />
    public Task<byte[]> GenerateTrackWarrantFormsPdfAsync(TrackWarrantFormRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating {Count} Track Warrant forms for session {SessionId}", request.FormCount, request.SessionId);

        using var doc = new PdfDocument();
        doc.PageSettings.Size = PdfPageSize.Letter;
        doc.PageSettings.Margins.All = 36;

        var serialBase = request.SessionId.ToString("N").Substring(0, 6).ToUpperInvariant();

        // One warrant per page. Warrant numbers run consecutively from StartingWarrantNumber and
        // also feed the serial's four-digit suffix.
        for (int i = 0; i < request.FormCount; i++)
        {
            var page = doc.Pages.Add();
            var g = page.Graphics;
            var pw = page.GetClientSize().Width;
            var ph = page.GetClientSize().Height;

            var warrantNum = request.StartingWarrantNumber + i;
            var serial = $"RSP-FORM-TW-{serialBase}-{warrantNum:D4}";

            DrawTrackWarrantForm(g, pw, ph, warrantNum, serial, request);
        }

        using var ms = new MemoryStream();
        doc.Save(ms);
        return Task.FromResult(ms.ToArray());
    }

    /// <summary>
    /// Lays out one full-page track warrant. The page has a header with number and QR image,
    /// railroad and subdivision lines, and a checklist of ten numbered clauses. A signature block
    /// is pinned 100 points above the page bottom.
    /// </summary>
    private void DrawTrackWarrantForm(PdfGraphics g, float pw, float ph, int warrantNum,
        string serial, TrackWarrantFormRequest request)
    {
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var subFont = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var serialFont = new PdfStandardFont(PdfFontFamily.Courier, 7);

        g.DrawRectangle(new PdfPen(new PdfColor(0, 0, 0), 2), 0, 0, pw, ph);

        var headerHeight = 36f;
        g.DrawRectangle(new PdfSolidBrush(HeaderNavy), 0, 0, pw, headerHeight);
        g.DrawString("TRACK WARRANT", titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(8, 8));
        var warrantLabel = $"TW-{warrantNum:D4}";
        // The warrant number is right-aligned with a 50-point gap to clear the 32-point QR image
        // at pw − 34.
        g.DrawString(warrantLabel, titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(pw - titleFont.MeasureString(warrantLabel).Width - 50, 8));

        var qrPng = GenerateFormQrPng(serial);
        if (qrPng.Length > 0)
        {
            using var qrMs = new MemoryStream(qrPng);
            var bitmap = new PdfBitmap(qrMs);
            g.DrawImage(bitmap, pw - 34, 2, 32, 32);
        }

        var y = headerHeight + 10;

        g.DrawString(request.RailroadName.ToUpperInvariant(), subFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        // Unlike the train order form, the date is placed at a fixed 120 points from the right
        // edge rather than being measured. Long month names therefore extend further toward the
        // edge.
        g.DrawString(request.SessionDate.ToString("MMMM d, yyyy"), smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw - 120, y));
        y += 18;

        g.DrawString($"Subdivision: {request.SubdivisionName}", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawString($"Milepost Range: {request.MilepostRange}", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw / 2, y));
        y += 18;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1.5f), 0, y, pw, y);
        y += 10;

        var checkboxSize = 12f;
        // Clause texts are printed verbatim. The underscores are blanks left for handwriting, and
        // the checkbox beside each clause is marked by hand.
        var items = new[]
        {
            "1. ___ is authorized to occupy main track between ___ and ___.",
            "2. ___ is authorized to occupy main track between ___ and ___ not to foul ___.",
            "3. This warrant is effective until ___ (time) unless completed or annulled before.",
            "4. Hold main track at ___.",
            "5. Do not foul main track at ___.",
            "6. ___ has right over opposing/following trains between ___ and ___.",
            "7. Proceed prepared to stop at ___.",
            "8. Speed restriction ___ MPH between ___ and ___.",
            "9. Do not exceed ___ MPH.",
            "10. Other: _______________________________________________",
        };

        // Each clause uses 30 points: a 12-point checkbox row plus 18 points down to its rule.
        // Starting near y = 92, all ten clauses end around y = 392, well above the stop threshold
        // on Letter.
        foreach (var item in items)
        {
            g.DrawRectangle(new PdfPen(new PdfColor(0, 0, 0), 1), 8, y, checkboxSize, checkboxSize);
            g.DrawString(item, smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(28, y + 1));
            y += checkboxSize;

            g.DrawLine(new PdfPen(RuleGray, 0.5f), 28, y + 6, pw - 8, y + 6);
            y += 18;

            // The check runs after a clause is drawn, so the last clause drawn began at most at ph
            // − 120. Its rule then lands no lower than ph − 102, just above the bottom separator
            // at ph − 100.
            if (y > ph - 120) break;
        }

        // The signature block always starts at a fixed distance from the page bottom, however many
        // clauses were drawn.
        y = ph - 100;
        g.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, y, pw, y);
        y += 8;

        g.DrawString("ISSUED TO:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 70, y + 10, 250, y + 10);

        g.DrawString("TRAIN/ENGINE:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(260, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 345, y + 10, pw - 8, y + 10);

        y += 22;
        g.DrawString("TIME:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 40, y + 10, 130, y + 10);

        g.DrawString("DISPATCHER:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(140, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 210, y + 10, 370, y + 10);

        g.DrawString("OPERATOR:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(380, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 440, y + 10, pw - 8, y + 10);

        y += 22;
        g.DrawString("REPEATED BY:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 80, y + 10, 200, y + 10);

        g.DrawString("OK AT:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(210, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 245, y + 10, 340, y + 10);

        g.DrawString("ANNULLED AT:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(350, y));
        g.DrawLine(new PdfPen(RuleGray, 0.5f), 420, y + 10, pw - 8, y + 10);

        g.DrawString(serial, serialFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(pw - serialFont.MeasureString(serial).Width - 8, ph - 12));
    }

    /// <inheritdoc />
    public Task<byte[]> GenerateGameClockSheetPdfAsync(GameClockSheetRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating Game Clock Sheet for session {SessionId}", request.SessionId);

        using var doc = new PdfDocument();
        doc.PageSettings.Size = PdfPageSize.Letter;
        // Landscape orientation gives a wider client area of about 720 by 540 points, used for the
        // horizontal time grid.
        doc.PageSettings.Orientation = PdfPageOrientation.Landscape;
        doc.PageSettings.Margins.All = 36;

        var serialBase = request.SessionId.ToString("N").Substring(0, 6).ToUpperInvariant();
        // The sheet is a single page, so its serial suffix is always 0001.
        var serial = $"RSP-FORM-GC-{serialBase}-0001";
        var page = doc.Pages.Add();
        var g = page.Graphics;
        var pw = page.GetClientSize().Width;
        var ph = page.GetClientSize().Height;

        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 18, PdfFontStyle.Bold);
        var subFont = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
        var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
        var timeFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
        var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
        var monoFont = new PdfStandardFont(PdfFontFamily.Courier, 7);

        var headerHeight = 40f;
        g.DrawRectangle(new PdfSolidBrush(HeaderNavy), 0, 0, pw, headerHeight);
        g.DrawString("GAME CLOCK SHEET", titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(8, 8));
        var ratioText = $"Time Ratio {request.TimeRatio}:1";
        g.DrawString(ratioText, subFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(pw - subFont.MeasureString(ratioText).Width - 50, 12));

        var qrPng = GenerateFormQrPng(serial);
        if (qrPng.Length > 0)
        {
            using var qrMs = new MemoryStream(qrPng);
            var bitmap = new PdfBitmap(qrMs);
            g.DrawImage(bitmap, pw - 38, 2, 36, 36);
        }

        var y = headerHeight + 8;

        g.DrawString(request.RailroadName.ToUpperInvariant(), subFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawString($"Layout: {request.LayoutName}", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw / 3, y));
        g.DrawString($"Date: {request.SessionDate:MMM d, yyyy}", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw * 2 / 3, y));
        y += 18;

        // Shows how real time maps to game time. A ratio of 4 gives 60 game minutes per 15 real
        // minutes, printed as "1h 0m".
        g.DrawString($"1 real minute = {request.TimeRatio} game minutes  |  " +
            $"15 real minutes = {15 * request.TimeRatio / 60}h {15 * request.TimeRatio % 60}m game time",
            bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        y += 20;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, y, pw, y);
        y += 4;

        var gameStart = request.GameStartTime;
        var gameEnd = request.GameEndTime;
        var interval = TimeSpan.FromMinutes(request.IntervalMinutes);
        // The check must come before the loop below. A zero or negative interval would stop
        // currentGame from ever passing gameEnd, and the loop would never end.
        if (interval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(request.IntervalMinutes), request.IntervalMinutes, "Interval must be a positive number of minutes.");
        }
        var gameTimes = new System.Collections.Generic.List<TimeSpan>();
        var currentGame = gameStart;
        // The end time is inclusive. A start of 18:00, an end of 20:00 and a 30-minute interval
        // give 18:00, 18:30, 19:00, 19:30 and 20:00, so five columns. An end before the start
        // gives no columns.
        while (currentGame <= gameEnd)
        {
            gameTimes.Add(currentGame);
            currentGame = currentGame.Add(interval);
        }

        var columnCount = gameTimes.Count;
        var labelCol = 90f;
        var usableWidth = pw - labelCol;
        // The time columns share the width to the right of the 90-point label column equally. The
        // 40-point fallback applies only when there are no columns, and then no column loop runs.
        var colWidth = columnCount > 0 ? usableWidth / columnCount : 40f;
        var rowHeight = 22f;

        g.DrawRectangle(new PdfSolidBrush(LightGray), labelCol, y, usableWidth, rowHeight);
        for (int i = 0; i < columnCount; i++)
        {
            var gameTime = gameTimes[i];
            // Hours come from TotalHours, so times past midnight keep counting. A game time of one
            // day and 1:30 prints as "25:30", not "01:30".
            var label = $"{(int)gameTime.TotalHours:D2}:{gameTime.Minutes:D2}";
            var x = labelCol + i * colWidth;
            g.DrawString(label, timeFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(x + 2, y + 4));
            g.DrawLine(new PdfPen(MediumGray, 0.5f), x, y, x, y + rowHeight);
        }
        g.DrawString("GAME TIME →", smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(4, y + 5));
        y += rowHeight;

        g.DrawRectangle(new PdfSolidBrush(new PdfColor(245, 245, 255)), labelCol, y, usableWidth, rowHeight);
        for (int i = 0; i < columnCount; i++)
        {
            // Column i lies i intervals of game time after the start, converted to real minutes by
            // dividing by the ratio. For example, interval 30 and ratio 3 give "+20m" in column 2.
            var realMinutes = i * request.IntervalMinutes / request.TimeRatio;
            var label = $"+{realMinutes}m";
            var x = labelCol + i * colWidth;
            g.DrawString(label, tinyFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(x + 2, y + 6));
            g.DrawLine(new PdfPen(MediumGray, 0.5f), x, y, x, y + rowHeight);
        }
        g.DrawString("REAL TIME →", smallFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(4, y + 5));
        y += rowHeight;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, y, pw, y);

        var noteRows = 5;
        // The space left below the grid, minus 20 points reserved for the serial, is split into
        // five equal bands. With a 540-point client height and y at 134 here, each band is (540 −
        // 134 − 20) / 5 = 77.2 points tall.
        var noteHeight = (ph - y - 20) / noteRows;
        foreach (var label in new[] { "EVENTS / NOTES", "TRAIN MOVEMENTS", "ORDERS ISSUED", "DELAYS / PROBLEMS", "NOTES" })
        {
            g.DrawString(label, smallFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(4, y + 4));
            for (int i = 0; i < columnCount; i++)
            {
                var x = labelCol + i * colWidth;
                // Vertical rules in each band line up with the time columns above, so notes can be
                // written under the matching game time.
                g.DrawLine(new PdfPen(RuleGray, 0.5f), x, y, x, y + noteHeight);
            }
            y += noteHeight;
            g.DrawLine(new PdfPen(MediumGray, 0.5f), 0, y, pw, y);
        }

        g.DrawString(serial, monoFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(pw - monoFont.MeasureString(serial).Width - 8, ph - 10));

        using var ms = new MemoryStream();
        doc.Save(ms);
        return Task.FromResult(ms.ToArray());
    }

    /// <inheritdoc />
    public Task<byte[]> GenerateYardClassificationPlanPdfAsync(YardClassificationPlanRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating {Count} Yard Classification Plan sheets for session {SessionId}", request.SheetCount, request.SessionId);

        using var doc = new PdfDocument();
        doc.PageSettings.Size = PdfPageSize.Letter;
        doc.PageSettings.Margins.All = 36;

        var serialBase = request.SessionId.ToString("N").Substring(0, 6).ToUpperInvariant();

        // Every sheet has the same layout. Only the sheet number and serial suffix change, both
        // counting from 1.
        for (int i = 0; i < request.SheetCount; i++)
        {
            var page = doc.Pages.Add();
            var g = page.Graphics;
            var pw = page.GetClientSize().Width;
            var ph = page.GetClientSize().Height;

            var serial = $"RSP-FORM-YC-{serialBase}-{i + 1:D4}";

            DrawYardClassificationPlan(g, pw, ph, i + 1, serial, request);
        }

        using var ms = new MemoryStream();
        doc.Save(ms);
        return Task.FromResult(ms.ToArray());
    }

    /// <summary>
    /// Draws one yard sheet. A header row is followed by one shaded row per track, each with a
    /// name, a strip of blank car boxes and an optional tally box. Ruled note lines fill the rest
    /// of the page above the serial.
    /// </summary>
    private void DrawYardClassificationPlan(PdfGraphics g, float pw, float ph, int sheetNum, string serial, YardClassificationPlanRequest request)
    {
        var titleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 16, PdfFontStyle.Bold);
        var subFont = new PdfStandardFont(PdfFontFamily.Helvetica, 11, PdfFontStyle.Bold);
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9, PdfFontStyle.Bold);
        var serialFont = new PdfStandardFont(PdfFontFamily.Courier, 7);

        var headerHeight = 36f;
        g.DrawRectangle(new PdfSolidBrush(HeaderGray), 0, 0, pw, headerHeight);
        g.DrawString("YARD CLASSIFICATION PLAN", titleFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(8, 8));
        var sheetLabel = $"Sheet {sheetNum}";
        g.DrawString(sheetLabel, subFont, PdfBrushes.White, new Syncfusion.Drawing.PointF(pw - subFont.MeasureString(sheetLabel).Width - 50, 10));

        var qrPng = GenerateFormQrPng(serial);
        if (qrPng.Length > 0)
        {
            using var qrMs = new MemoryStream(qrPng);
            var bitmap = new PdfBitmap(qrMs);
            g.DrawImage(bitmap, pw - 34, 2, 32, 32);
        }

        var y = headerHeight + 10f;

        g.DrawString(request.RailroadName.ToUpperInvariant(), subFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        g.DrawString($"Yard: {request.YardName}", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw / 3, y));
        g.DrawString($"Date: {request.SessionDate:MMM d, yyyy}", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw * 2 / 3, y));
        y += 18f;

        g.DrawString($"Layout: {request.LayoutName}", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        y += 16f;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1.5f), 0, y, pw, y);
        y += 6f;

        var trackCount = request.TrackCount;
        var trackLabelWidth = 100f;
        // The car boxes get the width left after the 100-point track label and 80 points reserved
        // at the right for the COUNT column. On a 540-point client width this is 360 points, which
        // at 36 points per box gives 10 boxes.
        var availableForCars = pw - trackLabelWidth - 80f;
        var carColWidth = 36f;
        var carCols = (int)(availableForCars / carColWidth);
        var rowHeight = 28f;

        g.DrawRectangle(new PdfSolidBrush(LightGray), 0, y, pw, rowHeight);
        g.DrawString("TRACK", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y + 8));
        g.DrawString("DESTINATION / CARS", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(trackLabelWidth, y + 8));
        if (request.IncludeCarCountTally)
        {
            g.DrawString("COUNT", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(pw - 60, y + 8));
        }
        y += rowHeight;

        // Even-indexed tracks get the blue tint and odd-indexed tracks white, alternating row by
        // row.
        var trackColors = new[] { FormBlue, new PdfColor(255, 255, 255) };
        for (int track = 0; track < trackCount; track++)
        {
            // Names are taken by position from TrackNames. Tracks beyond the list's end get a
            // one-based default such as "Track 4".
            var trackName = track < request.TrackNames.Count ? request.TrackNames[track] : $"Track {track + 1}";

            var bgColor = trackColors[track % 2];
            g.DrawRectangle(new PdfSolidBrush(bgColor), 0, y, pw, rowHeight);

            g.DrawString(trackName, bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y + 8));

            for (int col = 0; col < carCols; col++)
            {
                var x = trackLabelWidth + col * carColWidth;
                g.DrawRectangle(new PdfPen(MediumGray, 0.5f), x, y + 2, carColWidth - 2, rowHeight - 4);
            }

            if (request.IncludeCarCountTally)
            {
                g.DrawRectangle(new PdfPen(new PdfColor(0, 0, 0), 1), pw - 60, y + 2, 52, rowHeight - 4);
            }

            y += rowHeight;

            // Rows stop once the cursor passes ph − 120, so further tracks are not drawn on this
            // sheet. With a 720-point client height and rows starting at y = 114, the 18th row
            // ends at 618 and is the last one drawn.
            if (y > ph - 120) break;
        }

        y += 12;

        g.DrawLine(new PdfPen(PdfBrushes.Black, 1), 0, y, pw, y);
        y += 8;
        g.DrawString("NOTES:", bodyFont, PdfBrushes.Black, new Syncfusion.Drawing.PointF(8, y));
        y += 14;
        // Note rules spaced 16 points apart fill the space from the cursor to 30 points above the
        // page bottom. A negative count draws none.
        var noteLines = (int)((ph - y - 30) / 16);
        for (int i = 0; i < noteLines; i++)
        {
            g.DrawLine(new PdfPen(RuleGray, 0.5f), 8, y, pw - 8, y);
            y += 16;
        }

        g.DrawString(serial, serialFont, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(pw - serialFont.MeasureString(serial).Width - 8, ph - 12));
    }

    /// <inheritdoc />
    public async Task<byte[]> GenerateSessionPacketPdfAsync(SessionPacketRequest request, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Generating session packet for session {SessionId}", request.SessionId);

        var allPdfs = new List<byte[]>();

        if (request.GameClockSheet != null)
        {
            // The record with-expression copies the sub-request with the packet's SessionId. As a
            // result, every form in the packet shares one serial prefix, whatever id the
            // sub-request carried.
            var gcReq = request.GameClockSheet with { SessionId = request.SessionId };
            allPdfs.Add(await GenerateGameClockSheetPdfAsync(gcReq, cancellationToken));
        }

        if (request.TrainOrders != null)
        {
            var toReq = request.TrainOrders with { SessionId = request.SessionId };
            allPdfs.Add(await GenerateTrainOrderFormsPdfAsync(toReq, cancellationToken));
        }

        if (request.TrackWarrants != null)
        {
            var twReq = request.TrackWarrants with { SessionId = request.SessionId };
            allPdfs.Add(await GenerateTrackWarrantFormsPdfAsync(twReq, cancellationToken));
        }

        if (request.YardClassificationPlan != null)
        {
            var ycReq = request.YardClassificationPlan with { SessionId = request.SessionId };
            allPdfs.Add(await GenerateYardClassificationPlanPdfAsync(ycReq, cancellationToken));
        }

        // With nothing requested, a single page explaining this is returned instead of an empty
        // document. That page uses the document's default page settings, not the Letter settings
        // set elsewhere.
        if (allPdfs.Count == 0)
        {
            using var doc = new PdfDocument();
            var g = doc.Pages.Add().Graphics;
            var font = new PdfStandardFont(PdfFontFamily.Helvetica, 14);
            g.DrawString("No forms were requested for this session packet.", font, PdfBrushes.Gray, new Syncfusion.Drawing.PointF(36, 36));
            using var ms = new MemoryStream();
            doc.Save(ms);
            return ms.ToArray();
        }

        // A single result is returned as is, skipping the merge.
        if (allPdfs.Count == 1)
            return allPdfs[0];

        // Each PDF's bytes are wrapped in a MemoryStream. The finally block disposes these streams
        // only after the merged document has been saved, and also when merging or saving throws.
        var streams = allPdfs.Select(b => (Stream)new MemoryStream(b)).ToArray();
        try
        {
            using var merged = new PdfDocument();
            PdfDocument.Merge(merged, streams);
            using var outMs = new MemoryStream();
            merged.Save(outMs);
            return outMs.ToArray();
        }
        finally
        {
            foreach (var s in streams) s.Dispose();
        }
    }

    /// <summary>
    /// Encodes the serial as a PNG QR code with medium error correction, using 4 pixels per module.
    /// Any exception is turned into an empty array, which every caller checks before drawing the
    /// image.
    /// </summary>
    private static byte[] GenerateFormQrPng(string serial)
    {
        try
        {
            using var qrGenerator = new QRCoder.QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(serial, QRCoder.QRCodeGenerator.ECCLevel.M);
            using var qrCode = new QRCoder.PngByteQRCode(qrCodeData);
            return qrCode.GetGraphic(4);
        }
        catch
        {
            return Array.Empty<byte>();
        }
    }

    /// <summary>
    /// A shared RGB palette with components from 0 to 255. The dark colours fill header bars behind
    /// white titles, the light tints fill form bodies and alternating rows, and the greys draw
    /// rules and grid lines.
    /// </summary>
    private static readonly PdfColor HeaderNavy = new(0, 51, 102);
    private static readonly PdfColor HeaderBrown = new(101, 67, 33);
    private static readonly PdfColor HeaderGray = new(51, 51, 51);
    private static readonly PdfColor LightGray = new(230, 230, 230);
    private static readonly PdfColor MediumGray = new(180, 180, 180);
    private static readonly PdfColor RuleGray = new(200, 200, 200);
    private static readonly PdfColor FormYellow = new(255, 255, 230);
    private static readonly PdfColor FormGreen = new(230, 255, 230);
    private static readonly PdfColor FormBlue = new(230, 240, 255);
}
