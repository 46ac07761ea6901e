/*
 * Creates, stores and renders QR codes for rolling stock records, tying each item to one active
 * code entity whose image encodes a link to the item's page. The synchronous DTO, PNG, SVG and
 * bulk methods work under the current tenant. The async methods take an explicit organization id
 * and also upload a PNG to storage, recording its URL on the entity. Both paths reuse an item's
 * active code and only otherwise create and save a new one, so the same item can be requested
 * repeatedly. QRCoder draws the images and Syncfusion PDF lays out printable label sheets, and
 * every encoded link is built from the configured base URL, a public or internal path and the item
 * id.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QRCoder;
using Syncfusion.Drawing;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs.QrCodes;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using System.IO;

namespace NorraTia.Infrastructure.Services
{
    public class QrCodeService : IQrCodeService
    {
        private readonly ILogger<QrCodeService> _logger;
        private readonly IConfiguration _configuration;
        private readonly IApplicationDbContext _context;
        private readonly ITenantService _tenantService;
        private readonly IStorageService _storageService;
        /// <summary>
        /// Root of every encoded link. It is read once at construction from QrCode:BaseUrl, with a
        /// built-in fallback when the setting is absent.
        /// </summary>
        private readonly string _baseUrl;
    // Folder name for QR code images
    private const string ContainerFolder = "qrcodes";

        public QrCodeService(
            ILogger<QrCodeService> logger,
            IConfiguration configuration,
            IApplicationDbContext context,
            ITenantService tenantService,
            IStorageService storageService)
        {
            _logger = logger;
            _configuration = configuration;
            _context = context;
            _tenantService = tenantService;
            _storageService = storageService;
            _baseUrl = _configuration["QrCode:BaseUrl"] ?? "https://assets.example";
        }

        public QrCodeDto GenerateQrCodeData(Guid rollingStockId, bool isPublic = false)
        {
            try
            {
                // Scopes the item lookup to the caller's tenant, so an id belonging to another
                // organization is reported as not found.
                var organizationId = _tenantService.GetCurrentTenantId();

                // Find the rolling stock to ensure it exists and get organization
                var rollingStock = _context.RollingStocks
                    .FirstOrDefault(rs => rs.Id == rollingStockId && rs.OrganizationId == organizationId);

                if (rollingStock == null)
                {
                    throw new ArgumentException($"Rolling stock with ID {rollingStockId} not found");
                }

                // Check if QR code already exists
                var existingQrCode = _context.QrCodes
                    .FirstOrDefault(q => q.RollingStockId == rollingStockId && q.IsActive);

                // The active-code lookup is by item only. When a code exists it is returned as-is,
                // and isPublic only changes the link placed in the DTO.
                if (existingQrCode != null)
                {
                    return MapToDto(existingQrCode, rollingStock, isPublic);
                }

                // Generate new QR code
                var orgCode = GenerateOrgCode(organizationId);
                var itemCode = GenerateItemCode(rollingStock);
                var qrCodeValue = QrCode.GenerateQrCodeValue(orgCode, itemCode);

                var qrCodeUrl = isPublic
                    ? $"{_baseUrl}/public/item/{rollingStockId}"
                    : $"{_baseUrl}/asset-management/item/{rollingStockId}";

                // The value is saved without the uniqueness retry used in GenerateQRCodeAsync, and
                // no image is uploaded here. QrCodeImageUrl stays empty until
                // EnsureCanonicalImageAsync runs for this code.
                var qrCode = new QrCode(rollingStockId, organizationId, qrCodeValue);

                _context.QrCodes.Add(qrCode);
                // Blocks on the async save so the method stays synchronous. The code is persisted
                // before the DTO is returned, so a second call for the same item finds and reuses
                // it.
                _context.SaveChangesAsync().GetAwaiter().GetResult();

                _logger.LogInformation("Generated new QR code {QrCodeValue} for rolling stock {RollingStockId}",
                    qrCodeValue, rollingStockId);

                return MapToDto(qrCode, rollingStock, isPublic);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating QR code for rolling stock {RollingStockId}", rollingStockId);
                // Logs and rethrows, so callers such as GenerateBulkQrCodes still see the original
                // exception.
                throw;
            }
        }

        /// <summary>
        /// Ensures a code exists through GenerateQrCodeData, then encodes its link, not the stored
        /// code value. Level Q tolerates roughly a quarter of the symbol being damaged.
        /// pixelsPerModule sets the pixel size of each module, so 10 draws every module as a 10 by
        /// 10 pixel square.
        /// </summary>
        public byte[] GenerateQrCodePng(Guid rollingStockId, bool isPublic = false, int pixelsPerModule = 10)
        {
            try
            {
                var qrCodeData = GenerateQrCodeData(rollingStockId, isPublic);

                using var qrGenerator = new QRCodeGenerator();
                using var qrCodeDataObj = qrGenerator.CreateQrCode(qrCodeData.QrCodeUrl, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new PngByteQRCode(qrCodeDataObj);

                return qrCode.GetGraphic(pixelsPerModule);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating PNG QR code for rolling stock {RollingStockId}", rollingStockId);
                throw;
            }
        }

        /// <summary>
        /// Same flow as the PNG method, with the link encoded at level Q and the SVG dimensions
        /// scaled by pixelsPerModule in the same way.
        /// </summary>
        public string GenerateQrCodeSvg(Guid rollingStockId, bool isPublic = false, int pixelsPerModule = 10)
        {
            try
            {
                var qrCodeData = GenerateQrCodeData(rollingStockId, isPublic);

                using var qrGenerator = new QRCodeGenerator();
                using var qrCodeDataObj = qrGenerator.CreateQrCode(qrCodeData.QrCodeUrl, QRCodeGenerator.ECCLevel.Q);
                using var qrCode = new SvgQRCode(qrCodeDataObj);

                return qrCode.GetGraphic(pixelsPerModule);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error generating SVG QR code for rolling stock {RollingStockId}", rollingStockId);
                throw;
            }
        }

        /// <summary>
        /// Processes ids one at a time and never throws for a single bad id. Each failure becomes a
        /// result with Success false and the exception message, and the loop moves on. Duplicate
        /// ids produce duplicate results but share one stored code, since later calls reuse the
        /// active one.
        /// </summary>
        public async Task<IEnumerable<QrCodeBulkResult>> GenerateBulkQrCodes(
            IEnumerable<Guid> rollingStockIds,
            bool isPublic = false,
            QrCodeFormat format = QrCodeFormat.Png,
            int pixelsPerModule = 10)
        {
            var results = new List<QrCodeBulkResult>();

            foreach (var rollingStockId in rollingStockIds)
            {
                try
                {
                    // Called first for the DTO. The PNG or SVG call below runs GenerateQrCodeData
                    // again, and that call finds the code just saved and reuses it.
                    var qrCodeData = GenerateQrCodeData(rollingStockId, isPublic);
                    byte[]? imageData = null;
                    string? svgData = null;

                    // A format other than Png or Svg leaves both payloads null while still
                    // reporting success.
                    switch (format)
                    {
                        case QrCodeFormat.Png:
                            imageData = GenerateQrCodePng(rollingStockId, isPublic, pixelsPerModule);
                            break;

                        case QrCodeFormat.Svg:
                            svgData = GenerateQrCodeSvg(rollingStockId, isPublic, pixelsPerModule);
                            break;
                    }

                    results.Add(new QrCodeBulkResult
                    {
                        RollingStockId = rollingStockId,
                        QrCode = qrCodeData,
                        ImageData = imageData,
                        SvgData = svgData,
                        Success = true
                    });

                    _logger.LogDebug("Generated QR code for rolling stock {RollingStockId}", rollingStockId);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to generate QR code for rolling stock {RollingStockId}", rollingStockId);

                    results.Add(new QrCodeBulkResult
                    {
                        RollingStockId = rollingStockId,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                }

                // Add small delay to avoid overwhelming the system
                await Task.Delay(10);
            }

            // Failures count toward the total, giving for example 8 of 10 when two ids failed.
            // With the 10 ms pause after each id, 100 ids add at least about one second.
            _logger.LogInformation("Generated {SuccessCount} QR codes out of {TotalCount} requested",
                results.Count(r => r.Success), results.Count);

            return results;
        }

        /// <summary>
        /// Organization-explicit variant used by the PDF builder. It verifies ownership, then
        /// reuses an active code or creates one with a unique value. Either way it makes sure a PNG
        /// has been uploaded before returning the entity.
        /// </summary>
        public async Task<QrCode> GenerateQRCodeAsync(Guid rollingStockId, Guid organizationId, CancellationToken cancellationToken = default)
        {
            // Verify rolling stock exists and belongs to org
            var rollingStock = _context.RollingStocks
                .FirstOrDefault(rs => rs.Id == rollingStockId && rs.OrganizationId == organizationId);
            if (rollingStock == null)
            {
                throw new InvalidOperationException($"Rolling stock {rollingStockId} not found for organization {organizationId}");
            }

            // Reuse existing active QR code if present
            var existing = _context.QrCodes.FirstOrDefault(q => q.RollingStockId == rollingStockId && q.IsActive);
            if (existing != null)
            {
                // An existing code whose earlier upload failed or never ran gets its image
                // uploaded now, so repeated calls retry until an image URL is stored.
                await EnsureCanonicalImageAsync(existing, rollingStock, cancellationToken);
                return existing;
            }

            // Generate identifier components
            var orgCode = GenerateOrgCode(organizationId);
            var itemCode = GenerateItemCode(rollingStock);
            string qrValue = string.Empty;
            // Up to three values are tried, and each is checked against every stored code, active
            // or not, in all organizations. After the third collision the method throws instead of
            // saving.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                qrValue = QrCode.GenerateQrCodeValue(orgCode, itemCode); // Static call
                if (!_context.QrCodes.Any(q => q.QrCodeValue == qrValue))
                {
                    break; // unique
                }
                if (attempt == 3)
                {
                    _logger.LogError("Failed to generate unique QR code after {Attempts} attempts for rolling stock {RollingStockId}", attempt, rollingStockId);
                    throw new InvalidOperationException("Unable to generate unique QR code value");
                }
            }

            // Create entity - image assigned afterwards
            var qrEntity = new QrCode(rollingStockId, organizationId, qrValue);
            _context.QrCodes.Add(qrEntity);
            // Saved before the upload so the code exists even if storage fails. The image URL is
            // then filled in by a second save.
            await _context.SaveChangesAsync(cancellationToken);

            await EnsureCanonicalImageAsync(qrEntity, rollingStock, cancellationToken);
            _logger.LogInformation("Generated QR code {QrCodeValue} for rolling stock {RollingStockId}", qrValue, rollingStockId);
            return qrEntity;
        }

        /// <summary>
        /// Renders a fresh PNG on every call rather than reading the uploaded one. It always
        /// encodes the internal link at level M, about 15% recovery, with 10 pixels per module. The
        /// rolling stock lookup only confirms the item still exists, and the code is matched by
        /// value alone.
        /// </summary>
        public async Task<byte[]> GetQRCodeImageAsync(string qrCodeValue, CancellationToken cancellationToken = default)
        {
            var qr = _context.QrCodes.FirstOrDefault(q => q.QrCodeValue == qrCodeValue && q.IsActive)
                ?? throw new InvalidOperationException($"QR code {qrCodeValue} not found or inactive");

            var rollingStock = _context.RollingStocks.FirstOrDefault(r => r.Id == qr.RollingStockId)
                ?? throw new InvalidOperationException("Associated rolling stock not found");

            var url = BuildItemUrl(qr.RollingStockId, isPublic: false);
            using var qrGenerator = new QRCodeGenerator();
            using var data = qrGenerator.CreateQrCode(url, QRCodeGenerator.ECCLevel.M);
            using var code = new PngByteQRCode(data);
            return await Task.FromResult(code.GetGraphic(10));
        }

        /// <summary>
        /// Returns null for unknown or deactivated values instead of throwing.
        /// </summary>
        public async Task<QrCode?> GetQRCodeByValueAsync(string qrCodeValue, CancellationToken cancellationToken = default)
        {
            return await Task.FromResult(_context.QrCodes.FirstOrDefault(q => q.QrCodeValue == qrCodeValue && q.IsActive));
        }

        /// <summary>
        /// Only active codes accept scans. The entity's RecordScan makes the change and it is
        /// persisted here.
        /// </summary>
        public async Task RecordQRCodeScanAsync(string qrCodeValue, CancellationToken cancellationToken = default)
        {
            var qr = _context.QrCodes.FirstOrDefault(q => q.QrCodeValue == qrCodeValue && q.IsActive)
                ?? throw new InvalidOperationException($"QR code {qrCodeValue} not found or inactive");

            qr.RecordScan();
            await _context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Includes deactivated codes, newest GeneratedAt first.
        /// </summary>
        public async Task<IEnumerable<QrCode>> GetQRCodesByOrganizationAsync(Guid organizationId, CancellationToken cancellationToken = default)
        {
            return await Task.FromResult(_context.QrCodes.Where(q => q.OrganizationId == organizationId).OrderByDescending(q => q.GeneratedAt).ToList());
        }

        /// <summary>
        /// Looks the code up by id whatever its state. Once inactive it drops out of the value
        /// lookups, and the next generation request for its item creates a new code.
        /// </summary>
        public async Task DeactivateQRCodeAsync(Guid qrCodeId, CancellationToken cancellationToken = default)
        {
            var qr = _context.QrCodes.FirstOrDefault(q => q.Id == qrCodeId)
                ?? throw new InvalidOperationException("QR code not found");
            qr.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Builds a letter-sized PDF label sheet. Ids that are outside the organization or not
        /// found are skipped silently, and duplicates collapse to one label. Labels appear in the
        /// order the query returns, which need not match the input order.
        /// </summary>
        public async Task<byte[]> GenerateBulkQRCodesPdfAsync(Guid organizationId, IEnumerable<Guid> rollingStockIds, QrBulkPdfOptions? options = null, CancellationToken cancellationToken = default)
        {
            options ??= new QrBulkPdfOptions();
            // Layout values are clamped rather than rejected: Columns 0 becomes 1, RowsPerPage 20
            // becomes 12, and PixelsPerModule 2 becomes 4.
            int validatedColumns = Math.Clamp(options.Columns, 1, 6);
            int validatedRows = Math.Clamp(options.RowsPerPage, 1, 12);
            int ppm = Math.Clamp(options.PixelsPerModule, 4, 40);

            var stocks = _context.RollingStocks
                .Where(r => r.OrganizationId == organizationId && rollingStockIds.Contains(r.Id))
                .ToList();

            var qrArtifacts = new List<(QrCode entity, RollingStock stock, byte[] png)>();
            foreach (var stock in stocks)
            {
                // Ensures each item has a stored code and an uploaded image. The PNG placed in the
                // PDF is rendered again at the requested resolution.
                var entity = await GenerateQRCodeAsync(stock.Id, organizationId, cancellationToken);
                using var qrGenerator = new QRCodeGenerator();
                using var data = qrGenerator.CreateQrCode(BuildItemUrl(entity.RollingStockId, false), QRCodeGenerator.ECCLevel.M);
                using var pngCode = new PngByteQRCode(data);
                var bytes = pngCode.GetGraphic(ppm);
                qrArtifacts.Add((entity, stock, bytes));
            }

            using var document = new PdfDocument();
            document.PageSettings.Size = PdfPageSize.Letter;
            document.PageSettings.Margins.All = 20;

            int cellsPerPage = validatedColumns * validatedRows;
            // Splits labels into pages of columns times rows cells. With 3 columns and 4 rows, 30
            // labels give pages of 12, 12 and 6, and an empty list adds no pages here.
            var pages = qrArtifacts.Chunk(cellsPerPage).ToList();
            var font = new PdfStandardFont(PdfFontFamily.Helvetica, 10, PdfFontStyle.Bold);
            var smallFont = new PdfStandardFont(PdfFontFamily.Helvetica, 9);
            var tinyFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
            var footerFont = new PdfStandardFont(PdfFontFamily.Helvetica, 8);

            foreach (var page in pages)
            {
                var pdfPage = document.Pages.Add();
                var graphics = pdfPage.Graphics;
                float pageWidth = pdfPage.GetClientSize().Width;
                float pageHeight = pdfPage.GetClientSize().Height;
                float cellWidth = pageWidth / validatedColumns;
                // 30 points at the bottom of each page are kept free for the footer, which is
                // drawn 10 points above the bottom edge.
                float cellHeight = (pageHeight - 30) / validatedRows;
                // The square QR size leaves 20 points of horizontal padding and 40 points below
                // for text. For a 572 by 752 client area with 3 columns and 4 rows, cellWidth is
                // about 190.7, cellHeight is 180.5, and qrSize is min(170.7, 140.5) = 140.5.
                float qrSize = Math.Min(cellWidth - 20, cellHeight - 40);

                var listed = page.ToList();
                for (int i = 0; i < listed.Count; i++)
                {
                    var artifact = listed[i];
                    // Cells fill left to right, then down. With 3 columns, index 7 lands in column
                    // 1, row 2.
                    int col = i % validatedColumns;
                    int row = i / validatedColumns;
                    float x = col * cellWidth;
                    float y = row * cellHeight;

                    // Container
                    graphics.DrawRectangle(PdfPens.LightGray, new RectangleF(x + 2, y + 2, cellWidth - 4, cellHeight - 4));

                    // QR image
                    using var ms = new MemoryStream(artifact.png);
                    // The PNG is scaled to qrSize points, so PixelsPerModule changes only image
                    // sharpness, not printed size.
                    using var bitmap = new PdfBitmap(ms);
                    float qrX = x + (cellWidth - qrSize) / 2f;
                    float qrY = y + 5;
                    graphics.DrawImage(bitmap, new RectangleF(qrX, qrY, qrSize, qrSize));

                    // Metadata text
                    float textY = qrY + qrSize + 4;
                    // Text lines sit 12 points apart below the image: the name, then the road
                    // number if present, then the code value if enabled. A missing line leaves its
                    // slot empty rather than moving later lines up.
                    string line1 = artifact.stock.RoadName ?? string.Empty;
                    graphics.DrawString(line1, font, PdfBrushes.Black, new PointF(x + cellWidth / 2f, textY), new PdfStringFormat { Alignment = PdfTextAlignment.Center });

                    if (!string.IsNullOrWhiteSpace(artifact.stock.RoadNumber))
                    {
                        graphics.DrawString(artifact.stock.RoadNumber, smallFont, PdfBrushes.DarkGray, new PointF(x + cellWidth / 2f, textY + 12), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
                    }

                    if (options.ShowCodeValue)
                    {
                        graphics.DrawString(artifact.entity.QrCodeValue, tinyFont, PdfBrushes.Gray, new PointF(x + cellWidth / 2f, textY + 24), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
                    }
                }

                if (options.ShowFooter)
                {
                    // Stamped on each page with the current UTC time, so pages rendered across a
                    // minute boundary can differ.
                    string footerText = $"Generated {DateTime.UtcNow:yyyy-MM-dd HH:mm} UTC - NorraTia";
                    graphics.DrawString(footerText, footerFont, PdfBrushes.Gray, new PointF(pageWidth / 2f, pageHeight - 10), new PdfStringFormat { Alignment = PdfTextAlignment.Center });
                }
            }

            using var outStream = new MemoryStream();
            document.Save(outStream);
            // The document is saved into memory and returned whole, and the Task wrapper adds no
            // asynchronous work.
            return await Task.FromResult(outStream.ToArray());
        }

        /// <summary>
        /// Uploads a PNG of the internal link only when no image URL is stored yet. A successful
        /// upload stores the returned URL and saves. A failed result is logged and left for a later
        /// call to retry, and a null result is neither logged nor saved.
        /// </summary>
        private async Task EnsureCanonicalImageAsync(QrCode qrEntity, NorraTia.Domain.Entities.RollingStock stock, CancellationToken ct)
        {
            if (!string.IsNullOrWhiteSpace(qrEntity.QrCodeImageUrl))
            {
                return; // already persisted
            }

            // Generate PNG
            using var qrGenerator = new QRCodeGenerator();
            using var data = qrGenerator.CreateQrCode(BuildItemUrl(qrEntity.RollingStockId, isPublic: false), QRCodeGenerator.ECCLevel.M);
            using var pngCode = new PngByteQRCode(data);
            var pngBytes = pngCode.GetGraphic(10);

            // The blob is named after the code value inside the qrcodes folder, so each code maps
            // to one file.
            var blobName = qrEntity.QrCodeValue + ".png";
            var uploadResult = await _storageService.UploadFileAsync(pngBytes, blobName, "image/png", ContainerFolder, cancellationToken: ct);
            if (uploadResult != null && uploadResult.IsSuccess && uploadResult.Value != null)
            {
                qrEntity.UpdateImageUrl(uploadResult.Value.Url);
                await _context.SaveChangesAsync(ct);
            }
            else if (uploadResult != null)
            {
                _logger.LogError("Failed to upload QR code image {QrCodeValue}: {Error}", qrEntity.QrCodeValue, uploadResult.Error ?? "unknown error");
            }
        }

        /// <summary>
        /// Takes the first six hex digits of the GUID without hyphens, uppercased, so an id
        /// starting 3f2a9c1b gives 3F2A9C. Different organizations can share a prefix.
        /// </summary>
        private static string GenerateOrgCode(Guid organizationId)
        {
            // Deterministic short org code based on GUID
            return organizationId.ToString("N")[..6].ToUpperInvariant();
        }

        /// <summary>
        /// Uppercases the road number, keeps only letters and digits, and cuts it to 12 characters,
        /// so x-17 b becomes X17B. An empty or symbol-only road number falls back to the first
        /// eight hex digits of the item id.
        /// </summary>
        private static string GenerateItemCode(NorraTia.Domain.Entities.RollingStock stock)
        {
            var baseValue = (stock.RoadNumber ?? string.Empty).ToUpperInvariant();
            var filtered = new string(baseValue.Where(ch => char.IsLetterOrDigit(ch)).ToArray());
            if (string.IsNullOrWhiteSpace(filtered))
            {
                return stock.Id.ToString("N")[..8].ToUpperInvariant();
            }
            return filtered.Length <= 12 ? filtered : filtered[..12];
        }

        /// <summary>
        /// Same link shape as MapToDto and GenerateQrCodeData, so every stored image and DTO points
        /// at one of these two paths.
        /// </summary>
        private string BuildItemUrl(Guid rollingStockId, bool isPublic)
        {
            return isPublic
                ? $"{_baseUrl}/public/item/{rollingStockId}"
                : $"{_baseUrl}/asset-management/item/{rollingStockId}";
        }

        /// <summary>
        /// Checks shape only: four hyphen-separated parts, a literal RSP prefix, and six characters
        /// in the second and fourth parts. The third part is not checked, so RSP-ABCDEF--123456
        /// passes, while an extra hyphen anywhere fails.
        /// </summary>
        public bool IsValidQrCodeId(string qrCodeId)
        {
            if (string.IsNullOrWhiteSpace(qrCodeId))
                return false;

            // Expected format: RSP-{ORG}-{ITEM}-{CHECKSUM}
            var parts = qrCodeId.Split('-');
            if (parts.Length != 4)
                return false;

            if (parts[0] != "RSP")
                return false;

            if (parts[1].Length != 6)
                return false;

            if (parts[3].Length != 6)
                return false;

            return true;
        }

        /// <summary>
        /// Returns the last path segment as a GUID when it parses, ignoring host and query, so any
        /// URL ending in an id works. Relative, malformed or null input throws inside the try and
        /// is logged. That case and a non-GUID segment both return null.
        /// </summary>
        public Guid? ExtractRollingStockIdFromUrl(string qrCodeUrl)
        {
            try
            {
                var uri = new Uri(qrCodeUrl);
                var segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);

                var lastSegment = segments.LastOrDefault();
                if (Guid.TryParse(lastSegment, out var rollingStockId))
                {
                    return rollingStockId;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to extract rolling stock ID from QR URL: {Url}", qrCodeUrl);
            }

            return null;
        }

        /// <summary>
        /// The link is rebuilt from the isPublic argument, so one stored code can be shown with
        /// either link. The item fields come from RoadName, RoadNumber and ReportingMark.
        /// </summary>
        private QrCodeDto MapToDto(QrCode qrCode, RollingStock rollingStock, bool isPublic)
        {
            var qrCodeUrl = isPublic
                ? $"{_baseUrl}/public/item/{qrCode.RollingStockId}"
                : $"{_baseUrl}/asset-management/item/{qrCode.RollingStockId}";

            return new QrCodeDto
            {
                Id = qrCode.Id,
                RollingStockId = qrCode.RollingStockId,
                QrCodeValue = qrCode.QrCodeValue,
                QrCodeImageUrl = qrCode.QrCodeImageUrl,
                QrCodeUrl = qrCodeUrl,
                IsActive = qrCode.IsActive,
                GeneratedAt = qrCode.GeneratedAt,
                LastScannedAt = qrCode.LastScannedAt,
                ScanCount = qrCode.ScanCount,
                ItemName = rollingStock.RoadName,
                ItemNumber = rollingStock.RoadNumber,
                Railroad = rollingStock.ReportingMark
            };
        }
    }
}
