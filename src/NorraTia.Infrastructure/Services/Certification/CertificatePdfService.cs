/*
 * Renders a certificate record as a single landscape Letter-size PDF page with a dark background,
 * gold borders and centred text, and can upload the resulting bytes to storage.
 * GenerateCertificatePdfAsync creates the document and hands the page graphics to
 * DrawCertificateAsync, which calls the drawing helpers in a fixed order so that later shapes
 * paint over earlier ones. The title block threads a running vertical position through each
 * helper, and each helper returns the next free y. The badge, multiplier, footer and QR code are
 * instead anchored at fixed offsets from the page bottom. The other public methods wrap this
 * generator to store the PDF or to set the diploma style.
 */
using Microsoft.Extensions.Logging;
using QRCoder;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;

namespace NorraTia.Infrastructure.Services.Certification;

public class CertificatePdfService : ICertificatePdfService
{
    private readonly ILogger<CertificatePdfService> _logger;
    private readonly IStorageService _cloudStorageService;
    
    /// <summary>
    /// Shared palette of RGB colours. Each helper builds its own brushes and pens from these, so
    /// changing a value here recolours every element that uses it.
    /// </summary>
    private static readonly PdfColor DarkBackground = new PdfColor(15, 23, 42);
    private static readonly PdfColor GoldAccent = new PdfColor(234, 179, 8);
    private static readonly PdfColor EmeraldAccent = new PdfColor(16, 185, 129);
    private static readonly PdfColor WhiteText = new PdfColor(255, 255, 255);
    private static readonly PdfColor LightGray = new PdfColor(148, 163, 184);
    private static readonly PdfColor BorderGold = new PdfColor(202, 138, 4);

    public CertificatePdfService(ILogger<CertificatePdfService> logger, IStorageService cloudStorageService)
    {
        _logger = logger;
        _cloudStorageService = cloudStorageService;
    }

    /// <summary>
    /// A null options argument is replaced with defaults, so all three optional elements follow
    /// CertificatePdfOptions' own defaults. The returned array is a copy of the saved stream, and
    /// it stays valid after the document and stream are disposed.
    /// </summary>
    public async Task<byte[]> GenerateCertificatePdfAsync(Domain.Entities.Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new CertificatePdfOptions();
        _logger.LogInformation("Generating certificate PDF for {CertificateNumber}", certificate.CertificateNumber);

        using var document = new PdfDocument();
        document.PageSettings.Size = PdfPageSize.Letter;
        document.PageSettings.Orientation = PdfPageOrientation.Landscape;
        // With zero margins the client size equals the full page, about 792 by 612 points in
        // landscape Letter. Every hard-coded offset below (15, 25, 50, 120, 160) is measured from
        // the real paper edge.
        document.PageSettings.Margins.All = 0;

        var page = document.Pages.Add();
        var graphics = page.Graphics;
        float pageWidth = page.GetClientSize().Width;
        float pageHeight = page.GetClientSize().Height;

        await DrawCertificateAsync(graphics, certificate, pageWidth, pageHeight, options, cancellationToken);

        using MemoryStream stream = new MemoryStream();
        // Saving must happen after all drawing, because the document is disposed at the end of
        // this method.
        document.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Generates the bytes first and then uploads them through the photo upload call, with an
    /// application/pdf content type and a "certificates" folder argument. The storage path comes
    /// only from the certificate Id, so generating the same certificate again yields the same file
    /// name.
    /// </summary>
    public async Task<string> GenerateAndStoreCertificatePdfAsync(Domain.Entities.Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        var pdfBytes = await GenerateCertificatePdfAsync(certificate, options, cancellationToken);
        var fileName = $"certificates/{certificate.Id}.pdf";
        
        using var stream = new MemoryStream(pdfBytes);
        var url = await _cloudStorageService.UploadPhotoAsync(stream, fileName, "application/pdf", Guid.Empty, "certificates");
        
        _logger.LogInformation("Stored certificate PDF for {CertificateNumber} at {Url}", certificate.CertificateNumber, url);
        return url;
    }

    /// <summary>
    /// The caller's options object, or a new default one, has its Style set to Diploma before it is
    /// passed on. A caller that reuses the same options instance will see that change afterwards.
    /// </summary>
    public async Task<byte[]> GenerateDiplomaPdfAsync(Domain.Entities.Certificate certificate, CertificatePdfOptions? options = null, CancellationToken cancellationToken = default)
    {
        options ??= new CertificatePdfOptions();
        options.Style = CertificateStyle.Diploma; // Force diploma style
        return await GenerateCertificatePdfAsync(certificate, options, cancellationToken);
    }

    /// <summary>
    /// The order matters: the background rectangle is filled first because anything drawn before it
    /// would be hidden. The title block runs top-down from y = 40, with each helper returning the y
    /// where the next one starts.
    /// </summary>
    private async Task DrawCertificateAsync(PdfGraphics graphics, Certificate certificate, 
        float pageWidth, float pageHeight, CertificatePdfOptions options, CancellationToken cancellationToken)
    {
        // Background
        var bgBrush = new PdfSolidBrush(DarkBackground);
        graphics.DrawRectangle(bgBrush, 0, 0, pageWidth, pageHeight);

        // Decorative elements
        DrawDecorativeBorder(graphics, pageWidth, pageHeight);

        // Header section
        float yPos = 40;
        yPos = DrawHeader(graphics, pageWidth, yPos);

        // Title
        yPos = DrawTitle(graphics, certificate, pageWidth, yPos);

        // Recipient name
        yPos = DrawRecipientName(graphics, certificate, pageWidth, yPos);

        // Certification details
        yPos = DrawCertificationDetails(graphics, certificate, pageWidth, yPos);

        // Tier badge and multiplier
        if (options.IncludeTierBadge)
        {
            // These bottom elements use page-relative positions instead of yPos. A long recipient
            // or certification name can push the centred text down, but it never moves these
            // elements.
            DrawTierBadge(graphics, certificate, pageWidth, pageHeight);
        }

        if (options.IncludeMultiplier)
        {
            DrawMultiplier(graphics, certificate, pageWidth, pageHeight);
        }

        // Footer with date and certificate number
        yPos = DrawFooter(graphics, certificate, pageWidth, pageHeight);

        // QR code
        if (options.IncludeQrCode)
        {
            // Awaited last, so the QR image sits above everything drawn earlier. A failure inside
            // it is logged and does not stop the PDF from being produced.
            await DrawQrCodeAsync(graphics, certificate, pageWidth, pageHeight, cancellationToken);
        }
    }

    /// <summary>
    /// Two nested frames, inset 15 and 25 points from each edge. On a 792-point-wide page the outer
    /// frame spans x from 15 to 777. Corner marks are then drawn on the outer frame's corners.
    /// </summary>
    private void DrawDecorativeBorder(PdfGraphics graphics, float pageWidth, float pageHeight)
    {
        var borderPen = new PdfPen(BorderGold, 2f);
        var innerBorderPen = new PdfPen(GoldAccent, 0.5f);

        graphics.DrawRectangle(borderPen, 15, 15, pageWidth - 30, pageHeight - 30);
        graphics.DrawRectangle(innerBorderPen, 25, 25, pageWidth - 50, pageHeight - 50);

        DrawCornerDecoration(graphics, 15, 15, true, true);
        DrawCornerDecoration(graphics, pageWidth - 15, 15, false, true);
        DrawCornerDecoration(graphics, 15, pageHeight - 15, true, false);
        DrawCornerDecoration(graphics, pageWidth - 15, pageHeight - 15, false, false);
    }

    /// <summary>
    /// Draws an L-shaped mark whose two 20-point arms point inward from (x, y). For the top-right
    /// corner (isLeft false, isTop true) one arm runs down to y + 20 and the other runs left to x -
    /// 20. The final else branch covers bottom-right.
    /// </summary>
    private void DrawCornerDecoration(PdfGraphics graphics, float x, float y, bool isLeft, bool isTop)
    {
        var pen = new PdfPen(GoldAccent, 1f);
        float size = 20;

        if (isLeft && isTop)
        {
            graphics.DrawLine(pen, x, y + size, x, y);
            graphics.DrawLine(pen, x, y, x + size, y);
        }
        else if (!isLeft && isTop)
        {
            graphics.DrawLine(pen, x, y + size, x, y);
            graphics.DrawLine(pen, x, y, x - size, y);
        }
        else if (isLeft && !isTop)
        {
            graphics.DrawLine(pen, x, y - size, x, y);
            graphics.DrawLine(pen, x, y, x + size, y);
        }
        else
        {
            graphics.DrawLine(pen, x, y - size, x, y);
            graphics.DrawLine(pen, x, y, x - size, y);
        }
    }

    /// <summary>
    /// Text is centred by measuring it and starting at half the leftover width. For example, a
    /// 200-point string on a 792-point page starts at x = 296. The returned y adds the text height
    /// plus a 15-point gap.
    /// </summary>
    private float DrawHeader(PdfGraphics graphics, float pageWidth, float yPos)
    {
        var headerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12);
        var headerBrush = new PdfSolidBrush(LightGray);
        
        string header = "NORRATIA UNIVERSITY";
        var headerSize = headerFont.MeasureString(header);
        graphics.DrawString(header, headerFont, headerBrush, (pageWidth - headerSize.Width) / 2, yPos);

        return yPos + headerSize.Height + 15;
    }

    private float DrawTitle(PdfGraphics graphics, Certificate certificate, float pageWidth, float yPos)
    {
        var titleFont = new PdfStandardFont(PdfFontFamily.TimesRoman, 36, PdfFontStyle.Bold);
        var titleBrush = new PdfSolidBrush(GoldAccent);
        
        string title = "CERTIFICATE OF COMPLETION";
        var titleSize = titleFont.MeasureString(title);
        graphics.DrawString(title, titleFont, titleBrush, (pageWidth - titleSize.Width) / 2, yPos);

        return yPos + titleSize.Height + 10;
    }

    /// <summary>
    /// Draws the lead-in line, then the user name, or a fallback phrase when User or UserName is
    /// null, then a gold underline. The next y is 20 points below the underline.
    /// </summary>
    private float DrawRecipientName(PdfGraphics graphics, Certificate certificate, float pageWidth, float yPos)
    {
        // Subtitle
        var subtitleFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14);
        var subtitleBrush = new PdfSolidBrush(LightGray);
        
        string subtitle = "This certifies that";
        var subSize = subtitleFont.MeasureString(subtitle);
        graphics.DrawString(subtitle, subtitleFont, subtitleBrush, (pageWidth - subSize.Width) / 2, yPos);
        yPos += subSize.Height + 15;

        // Name
        var nameFont = new PdfStandardFont(PdfFontFamily.TimesRoman, 32, PdfFontStyle.Bold);
        var nameBrush = new PdfSolidBrush(WhiteText);
        
        string name = certificate.User?.UserName ?? "Certified Professional";
        var nameSize = nameFont.MeasureString(name);
        graphics.DrawString(name, nameFont, nameBrush, (pageWidth - nameSize.Width) / 2, yPos);

        // Underline
        var underlinePen = new PdfPen(GoldAccent, 1f);
        float underlineY = yPos + nameSize.Height + 5;
        // The underline is at least 300 points wide and otherwise 20 points wider than the name on
        // each side. A 200-point name gives 300, and a 400-point name gives 440. It is drawn from
        // (pageWidth - w) / 2 to (pageWidth + w) / 2, so it stays centred.
        float underlineWidth = Math.Max(nameSize.Width + 40, 300);
        graphics.DrawLine(underlinePen, (pageWidth - underlineWidth) / 2, underlineY, 
            (pageWidth + underlineWidth) / 2, underlineY);

        return underlineY + 20;
    }

    private float DrawCertificationDetails(PdfGraphics graphics, Certificate certificate, float pageWidth, float yPos)
    {
        var bodyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 14);
        var bodyBrush = new PdfSolidBrush(LightGray);
        
        string body = "has successfully completed the certification for";
        var bodySize = bodyFont.MeasureString(body);
        graphics.DrawString(body, bodyFont, bodyBrush, (pageWidth - bodySize.Width) / 2, yPos);
        yPos += bodySize.Height + 15;

        // Certification name
        var certFont = new PdfStandardFont(PdfFontFamily.TimesRoman, 24, PdfFontStyle.Bold);
        var certBrush = new PdfSolidBrush(EmeraldAccent);
        
        // Without a CertificationDefinition a generic name is shown and the department line below
        // is skipped. In that case yPos only advances by the name height plus 10, before the final
        // 20.
        string certName = certificate.CertificationDefinition?.Name ?? "Professional Certification";
        var certSize = certFont.MeasureString(certName);
        graphics.DrawString(certName, certFont, certBrush, (pageWidth - certSize.Width) / 2, yPos);
        yPos += certSize.Height + 10;

        // Department
        if (certificate.CertificationDefinition != null)
        {
            var deptFont = new PdfStandardFont(PdfFontFamily.Helvetica, 12);
            var deptBrush = new PdfSolidBrush(LightGray);
            
            string dept = $"Department: {certificate.CertificationDefinition.Department}";
            var deptSize = deptFont.MeasureString(dept);
            graphics.DrawString(dept, deptFont, deptBrush, (pageWidth - deptSize.Width) / 2, yPos);
            yPos += deptSize.Height + 5;
        }

        return yPos + 20;
    }

    /// <summary>
    /// The circle is a 60-point ellipse whose top-left corner sits 60 points from the left and 120
    /// points above the bottom, so on a 612-point page it covers y from 492 to 552. Any tier value
    /// not listed falls back to the same colour as Bronze.
    /// </summary>
    private void DrawTierBadge(PdfGraphics graphics, Certificate certificate, float pageWidth, float pageHeight)
    {
        float badgeX = 60;
        float badgeY = pageHeight - 120;
        float badgeSize = 60;

        // Circle background
        var tierColor = certificate.Tier switch
        {
            Domain.Enums.CertificationTier.Bronze => new PdfColor(100, 116, 139),
            Domain.Enums.CertificationTier.Silver => new PdfColor(16, 185, 129),
            Domain.Enums.CertificationTier.Gold => new PdfColor(245, 158, 11),
            Domain.Enums.CertificationTier.Platinum => new PdfColor(168, 85, 247),
            _ => new PdfColor(100, 116, 139)
        };
        
        var brush = new PdfSolidBrush(tierColor);
        graphics.DrawEllipse(brush, badgeX, badgeY, badgeSize, badgeSize);

        // Text
        var tierFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8, PdfFontStyle.Bold);
        var textBrush = new PdfSolidBrush(WhiteText);
        
        // The enum name is upper-cased, so Gold prints as GOLD. It is centred inside the circle
        // using the measured text width and height.
        string tierText = certificate.Tier.ToString().ToUpper();
        var textSize = tierFont.MeasureString(tierText);
        graphics.DrawString(tierText, tierFont, textBrush, 
            badgeX + (badgeSize - textSize.Width) / 2, badgeY + (badgeSize - textSize.Height) / 2);

        // Label below
        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var labelBrush = new PdfSolidBrush(LightGray);
        
        string label = "TIER";
        var labelSize = labelFont.MeasureString(label);
        graphics.DrawString(label, labelFont, labelBrush, 
            badgeX + (badgeSize - labelSize.Width) / 2, badgeY + badgeSize + 5);
    }

    private void DrawMultiplier(PdfGraphics graphics, Certificate certificate, float pageWidth, float pageHeight)
    {
        // Placed 130 points from the right edge and at the same height as the tier badge, so the
        // two sit level in the bottom corners.
        float multiplierX = pageWidth - 130;
        float multiplierY = pageHeight - 120;

        var multiplierFont = new PdfStandardFont(PdfFontFamily.Helvetica, 28, PdfFontStyle.Bold);
        var multiplierBrush = new PdfSolidBrush(GoldAccent);
        
        // The F1 format keeps exactly one decimal, so a multiplier of 1.5 prints as 1.5x and 2
        // prints as 2.0x. The label is drawn 5 points below the measured height of this text.
        string multiplier = $"{certificate.CurrentMultiplier:F1}x";
        var multiplierSize = multiplierFont.MeasureString(multiplier);
        graphics.DrawString(multiplier, multiplierFont, multiplierBrush, multiplierX, multiplierY);

        var labelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var labelBrush = new PdfSolidBrush(LightGray);
        
        graphics.DrawString("POINT MULTIPLIER", labelFont, labelBrush, multiplierX, multiplierY + multiplierSize.Height + 5);
    }

    private float DrawFooter(PdfGraphics graphics, Certificate certificate, float pageWidth, float pageHeight)
    {
        // The footer row sits 70 points above the bottom (y = 542 on Letter landscape). The
        // certificate number is left-aligned at x = 50, the issue date is centred, and the
        // verification text is right-aligned so that it ends 50 points from the right edge.
        float footerY = pageHeight - 70;

        var footerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
        var footerBrush = new PdfSolidBrush(LightGray);

        // Certificate number
        string certNo = "Certificate No: " + certificate.CertificateNumber;
        graphics.DrawString(certNo, footerFont, footerBrush, 50, footerY);

        // Issue date
        string issueDate = $"Issued: {certificate.CompletedAt?.ToString("MMMM d, yyyy") ?? "N/A"}";
        var dateSize = footerFont.MeasureString(issueDate);
        graphics.DrawString(issueDate, footerFont, footerBrush, (pageWidth - dateSize.Width) / 2, footerY);

        // Verification code
        string verifyCode = "Verify: " + certificate.VerificationCode;
        var verifySize = footerFont.MeasureString(verifyCode);
        graphics.DrawString(verifyCode, footerFont, footerBrush, pageWidth - verifySize.Width - 50, footerY);

        // Expiry date (if applicable)
        if (certificate.ExpiresAt.HasValue)
        {
            string expiryDate = $"Valid until: {certificate.ExpiresAt.Value:MMMM d, yyyy}";
            var expirySize = footerFont.MeasureString(expiryDate);
            graphics.DrawString(expiryDate, footerFont, footerBrush, (pageWidth - expirySize.Width) / 2, footerY + 15);
        }

        return footerY;
    }

    /// <summary>
    /// All of the work here is synchronous and the method returns a completed task. Any exception
    /// from encoding or image creation is caught and logged as a warning, so the page is saved
    /// without a QR code.
    /// </summary>
    private Task DrawQrCodeAsync(PdfGraphics graphics, Certificate certificate, 
        float pageWidth, float pageHeight, CancellationToken cancellationToken)
    {
        var qrUrl = $"https://verify.example/verify/cert/{certificate.VerificationCode}";
        
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            // Error-correction level M is used, and GetGraphic(4) renders 4 pixels per module. The
            // resulting PNG is scaled to a fixed 70 by 70 point square whatever its pixel size.
            using var qrData = qrGenerator.CreateQrCode(qrUrl, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrData);
            var qrBytes = qrCode.GetGraphic(4);

            if (qrBytes.Length > 0)
            {
                using var imageStream = new MemoryStream(qrBytes);
                var bitmap = new PdfBitmap(imageStream);
                
                float qrSize = 70;
                float qrX = (pageWidth - qrSize) / 2;
                // Centred horizontally and starting 160 points above the bottom, so on a 612-point
                // page it spans y from 452 to 522. Its label at y = 527 falls just above the
                // footer row at 542.
                float qrY = pageHeight - 160;

                graphics.DrawImage(bitmap, qrX, qrY, qrSize, qrSize);
                
                var qrLabelFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);
                var qrLabelBrush = new PdfSolidBrush(LightGray);
                string qrLabel = "Scan to verify";
                var qrLabelSize = qrLabelFont.MeasureString(qrLabel);
                graphics.DrawString(qrLabel, qrLabelFont, qrLabelBrush, 
                    (pageWidth - qrLabelSize.Width) / 2, qrY + qrSize + 5);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to generate QR code for certificate {CertificateNumber}", 
                certificate.CertificateNumber);
        }

        return Task.CompletedTask;
    }
}
