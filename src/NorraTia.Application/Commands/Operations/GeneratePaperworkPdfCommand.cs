/*
 * Builds a downloadable PDF of printable paperwork cards for one layout from records already
 * stored in the database. The handler picks a query by document type, keeps rows of the command's
 * organization and layout that are not soft-deleted, orders them, and passes the list with shared
 * print options to the matching PDF service method. The record count then decides the outcome:
 * zero records give a failure, otherwise the bytes come back with a timestamped file name and the
 * card count. Any exception becomes a logged failure result with a generic message.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Command to generate a PDF of fillable paperwork cards from a layout's
/// already-generated operational records (Bad Order slips, Empty Car Orders,
/// Special Waybills, Unit Train cards, Mine Block cards, Locomotive cards).
/// </summary>
public class GeneratePaperworkPdfCommand : ICommand<GeneratePaperworkPdfResult>
{
    /// <summary>
    /// Chooses both the entity set that is queried and the PDF method that renders it; a value the
    /// switch does not list yields a failure result naming that value.
    /// </summary>
    public PaperworkDocumentType DocumentType { get; set; }
    public Guid LayoutId { get; set; }
    public Guid OrganizationId { get; set; }

    /// <summary>Target card/sheet size.</summary>
    public CarCardSize Size { get; set; }

    /// <summary>Override cards per page; null uses the size's default.</summary>
    public int? CardsPerPage { get; set; }
}

/// <summary>
/// Result of generating paperwork cards PDF.
/// </summary>
public class GeneratePaperworkPdfResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// FileName, Content and CardCount keep their empty or zero defaults on every failure result,
    /// and only the success path fills them.
    /// </summary>
    public string FileName { get; set; } = string.Empty;
    public byte[] Content { get; set; } = Array.Empty<byte>();
    public string ContentType { get; set; } = "application/pdf";
    public int CardCount { get; set; }
}

/// <summary>
/// Handler for generating the paperwork cards PDF.
/// Loads the base (non-RailCommand) operational records for the selected document
/// type, hands the list to <see cref="ICarCardPdfService"/>, and fails if none exist.
/// </summary>
public class GeneratePaperworkPdfCommandHandler
    : ICommandHandler<GeneratePaperworkPdfCommand, GeneratePaperworkPdfResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICarCardPdfService _pdfService;
    private readonly ILogger<GeneratePaperworkPdfCommandHandler> _logger;

    public GeneratePaperworkPdfCommandHandler(
        IApplicationDbContext context,
        ICarCardPdfService pdfService,
        ILogger<GeneratePaperworkPdfCommandHandler> logger)
    {
        _context = context;
        _pdfService = pdfService;
        _logger = logger;
    }

    public async Task<GeneratePaperworkPdfResult> HandleAsync(
        GeneratePaperworkPdfCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // One options object serves every document type. QR codes are always off here, while
            // size and cards per page come from the command, with a null CardsPerPage passed
            // through unchanged.
            var options = new CarCardPdfOptions
            {
                Size = command.Size,
                CardsPerPage = command.CardsPerPage,
                IncludeQrCode = false
            };

            // Each case below assigns all three before its break, which is what lets them be read
            // after the switch; a new case must do the same or return early like the default.
            byte[] pdfBytes;
            string slug;
            int count;

            switch (command.DocumentType)
            {
                case PaperworkDocumentType.BadOrderSlips:
                    {
                        // The layout filter reaches through the CarCard navigation, which is also
                        // eager-loaded for the PDF service; newest discoveries come first.
                        var records = await _context.BadOrderOverlays
                            .Include(o => o.CarCard)
                            .Where(o => o.OrganizationId == command.OrganizationId
                                && o.CarCard.LayoutId == command.LayoutId
                                && o.DeletedAt == null)
                            .OrderByDescending(o => o.DiscoveredAt)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateBadOrderSlipPdfAsync(records, options, cancellationToken);
                        slug = "BadOrderSlips";
                        break;
                    }

                case PaperworkDocumentType.EmptyCarOrders:
                    {
                        // The requesting industry is eager-loaded with each order, and the most
                        // recent requests come first.
                        var records = await _context.EmptyCarOrders
                            .Include(o => o.RequestingIndustry)
                            .Where(o => o.OrganizationId == command.OrganizationId
                                && o.LayoutId == command.LayoutId
                                && o.DeletedAt == null)
                            .OrderByDescending(o => o.RequestedAt)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateEmptyCarOrdersPdfAsync(records, options, cancellationToken);
                        slug = "EmptyCarOrders";
                        break;
                    }

                case PaperworkDocumentType.SpecialWaybills:
                    {
                        // As with bad order slips, the layout is matched through CarCard; origin
                        // and destination industries are loaded as well, and the most recently
                        // issued waybills come first.
                        var records = await _context.SpecialWaybills
                            .Include(o => o.CarCard)
                            .Include(o => o.OriginIndustry)
                            .Include(o => o.DestinationIndustry)
                            .Where(o => o.OrganizationId == command.OrganizationId
                                && o.CarCard.LayoutId == command.LayoutId
                                && o.DeletedAt == null)
                            .OrderByDescending(o => o.IssuedAt)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateSpecialWaybillsPdfAsync(records, options, cancellationToken);
                        slug = "SpecialWaybills";
                        break;
                    }

                case PaperworkDocumentType.UnitTrains:
                    {
                        // Unit trains filter on their own LayoutId and print in alphabetical order
                        // by name.
                        var records = await _context.UnitTrains
                            .Include(t => t.OriginIndustry)
                            .Include(t => t.DestinationIndustry)
                            .Where(t => t.OrganizationId == command.OrganizationId
                                && t.LayoutId == command.LayoutId
                                && t.DeletedAt == null)
                            .OrderBy(t => t.Name)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateUnitTrainCardsPdfAsync(records, options, cancellationToken);
                        slug = "UnitTrains";
                        break;
                    }

                case PaperworkDocumentType.MineBlockCards:
                    {
                        var records = await _context.MineBlockCards
                            .Include(b => b.MineIndustry)
                            .Where(b => b.OrganizationId == command.OrganizationId
                                && b.LayoutId == command.LayoutId
                                && b.DeletedAt == null)
                            .OrderBy(b => b.BlockIdentifier)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateMineBlockCardsPdfAsync(records, options, cancellationToken);
                        slug = "MineBlockCards";
                        break;
                    }

                case PaperworkDocumentType.LocomotiveCards:
                    {
                        // No related data is loaded. Sorting by reporting marks and then road
                        // number keeps units of the same marks together and in number order.
                        var records = await _context.LocomotiveCards
                            .Where(o => o.OrganizationId == command.OrganizationId
                                && o.LayoutId == command.LayoutId
                                && o.DeletedAt == null)
                            .OrderBy(o => o.ReportingMarks)
                            .ThenBy(o => o.RoadNumber)
                            .ToListAsync(cancellationToken);
                        count = records.Count;
                        pdfBytes = await _pdfService.GenerateLocomotiveCardsPdfAsync(records, options, cancellationToken);
                        slug = "LocomotiveCards";
                        break;
                    }

                default:
                    return new GeneratePaperworkPdfResult
                    {
                        Success = false,
                        ErrorMessage = $"Unsupported paperwork document type: {command.DocumentType}"
                    };
            }

            // The check runs after rendering, so the PDF service is still called with an empty
            // list and its output is dropped. The message uses the enum name, e.g. "No UnitTrains
            // records exist for this layout."
            if (count == 0)
            {
                return new GeneratePaperworkPdfResult
                {
                    Success = false,
                    ErrorMessage = $"No {command.DocumentType} records exist for this layout."
                };
            }

            // The name joins the slug to the UTC time down to the second, e.g.
            // LocomotiveCards_yyyyMMdd_HHmmss.pdf with the digits filled in, so two exports of the
            // same type within one second get the same name.
            var fileName = $"{slug}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf";

            _logger.LogInformation(
                "Generated {DocType} PDF with {Count} cards ({Bytes} bytes) for layout {LayoutId}",
                command.DocumentType, count, pdfBytes.Length, command.LayoutId);

            return new GeneratePaperworkPdfResult
            {
                Success = true,
                FileName = fileName,
                Content = pdfBytes,
                ContentType = "application/pdf",
                CardCount = count
            };
        }
        catch (Exception ex)
        {
            // The log keeps the document type, layout and exception, while the caller receives
            // only the generic message below.
            _logger.LogError(ex,
                "Error generating paperwork PDF ({DocType}) for layout {LayoutId}",
                command.DocumentType, command.LayoutId);
            return new GeneratePaperworkPdfResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the paperwork PDF."
            };
        }
    }
}
