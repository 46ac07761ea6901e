/*
 * Builds a PDF of car cards for one layout and organization, optionally narrowed by explicit ids,
 * status, current location and car type. The handler composes an EF query with its includes and
 * filters, then loads the matching live cards sorted by reporting marks. It then takes one of two
 * rendering paths on ICarCardPdfService: a waybill variant fed with per-card waybill data, or the
 * standard variant fed with style, size, cards-per-page and QR options. No matches or any
 * exception give a failure result.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate a PDF of car cards for switch crews
/// </summary>
public class GenerateCarCardsPdfCommand : ICommand<GenerateCarCardsPdfResult>
{
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>
    /// Optional: filter to specific cards (empty = all cards)
    /// </summary>
    public List<Guid> CarCardIds { get; set; } = new();

    /// <summary>
    /// Whether to include QR codes on cards
    /// </summary>
    public bool IncludeQrCode { get; set; } = true;

    /// <summary>
    /// Whether to include waybill information
    /// </summary>
    public bool IncludeWaybills { get; set; }

    /// <summary>
    /// PDF generation options
    /// </summary>
    public CarCardStyle Style { get; set; }
    public CarCardSize Size { get; set; }
    /// <summary>
    /// Null is passed through unchanged when unset; like Style, Size and IncludeQrCode it only
    /// reaches the standard rendering path.
    /// </summary>
    public int? CardsPerPage { get; set; }

    /// <summary>
    /// Filter by status (optional)
    /// </summary>
    public string? StatusFilter { get; set; }

    /// <summary>
    /// Filter by location (optional)
    /// </summary>
    public Guid? LocationFilter { get; set; }

    /// <summary>
    /// Filter by car type (optional)
    /// </summary>
    public string? CarTypeFilter { get; set; }
}

/// <summary>
/// Result of generating car cards PDF
/// </summary>
public class GenerateCarCardsPdfResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string FileName { get; set; } = string.Empty;
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = "application/pdf";
    /// <summary>
    /// Number of cards rendered; stays 0 on every failure result.
    /// </summary>
    public int CardCount { get; set; }
}

/// <summary>
/// Handler for GenerateCarCardsPdfCommand
/// </summary>
public class GenerateCarCardsPdfCommandHandler : ICommandHandler<GenerateCarCardsPdfCommand, GenerateCarCardsPdfResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICarCardPdfService _pdfService;
    private readonly ILogger<GenerateCarCardsPdfCommandHandler> _logger;

    public GenerateCarCardsPdfCommandHandler(
        IApplicationDbContext context,
        ICarCardPdfService pdfService,
        ILogger<GenerateCarCardsPdfCommandHandler> logger)
    {
        _context = context;
        _pdfService = pdfService;
        _logger = logger;
    }

    public async Task<GenerateCarCardsPdfResult> HandleAsync(
        GenerateCarCardsPdfCommand command,
        CancellationToken cancellationToken = default)
    {
        // Both ThenInclude chains start from CurrentWaybill so the origin and destination
        // industries load with the card; the null-forgiving operator only quiets the nullable
        // warning on the optional waybill.
        try
        {
            // Build query
            var query = _context.CarCards
                .Include(c => c.CurrentLocation)
                .Include(c => c.CurrentWaybill)
                    .ThenInclude(w => w!.OriginIndustry)
                .Include(c => c.CurrentWaybill)
                    .ThenInclude(w => w!.DestinationIndustry)
                .Where(c => c.LayoutId == command.LayoutId
                    && c.OrganizationId == command.OrganizationId
                    && c.DeletedAt == null);

            // Apply filters
            if (command.CarCardIds.Count > 0)
            {
                // Applied only when ids were supplied, so an empty list means no id filter; ids
                // that match no card of this layout are simply absent from the result.
                query = query.Where(c => command.CarCardIds.Contains(c.Id));
            }

            // A status string that Enum.TryParse rejects skips this filter instead of failing, so
            // cards of every status are returned; the parse is case-sensitive.
            if (!string.IsNullOrEmpty(command.StatusFilter) &&
                Enum.TryParse<CarCardStatus>(command.StatusFilter, out var status))
            {
                query = query.Where(c => c.Status == status);
            }

            if (command.LocationFilter != null)
            {
                // Compares the nullable CurrentLocationId with the chosen location, so cards with
                // no current location never match.
                query = query.Where(c => c.CurrentLocationId == command.LocationFilter);
            }

            if (!string.IsNullOrEmpty(command.CarTypeFilter))
            {
                // Exact equality against AarCarType; a null or empty filter means no car-type
                // filter.
                query = query.Where(c => c.AarCarType == command.CarTypeFilter);
            }

            var carCards = await query.OrderBy(c => c.ReportingMarks).ToListAsync(cancellationToken);

            if (carCards.Count == 0)
            {
                return new GenerateCarCardsPdfResult
                {
                    Success = false,
                    ErrorMessage = "No car cards found matching the specified criteria"
                };
            }

            byte[] pdfContent;
            string fileName;

            // Only the standard branch builds CarCardPdfOptions, so the waybill path ignores
            // Style, Size, CardsPerPage and IncludeQrCode.
            if (command.IncludeWaybills)
            {
                // Include waybill information
                var carCardsWithWaybills = carCards.Select(c => new CarCardWithWaybill
                {
                    CarCard = c,
                    CurrentWaybill = c.CurrentWaybill,
                    DestinationName = c.CurrentWaybill?.DestinationIndustry?.Name,
                    Commodity = c.CurrentWaybill?.Commodity
                }).ToList();

                // DestinationName and Commodity are null for a card without a waybill, and
                // DestinationName is also null when the waybill has no destination industry.
                pdfContent = await _pdfService.GenerateCarCardWithWaybillPdfAsync(
                    carCardsWithWaybills, cancellationToken);
            }
            else
            {
                // Standard car cards
                var options = new CarCardPdfOptions
                {
                    Style = command.Style,
                    Size = command.Size,
                    CardsPerPage = command.CardsPerPage,
                    IncludeQrCode = command.IncludeQrCode
                };

                pdfContent = await _pdfService.GenerateCarCardsPdfAsync(carCards, options, cancellationToken);
            }

            // Uses the UTC time when rendering finishes, formatted yyyyMMdd_HHmmss.
            fileName = $"CarCards_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf";

            _logger.LogInformation(
                "Generated car cards PDF with {Count} cards ({Bytes} bytes)",
                carCards.Count, pdfContent.Length);

            return new GenerateCarCardsPdfResult
            {
                Success = true,
                FileName = fileName,
                Content = pdfContent,
                ContentType = "application/pdf",
                CardCount = carCards.Count
            };
        }
        catch (Exception ex)
        {
            // Cancellation and database or rendering errors all end here and are logged with the
            // layout id only.
            _logger.LogError(ex, "Error generating car cards PDF for layout {LayoutId}", command.LayoutId);
            return new GenerateCarCardsPdfResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the car cards PDF"
            };
        }
    }
}
