/*
 * Builds a PDF for one switchlist. The handler loads the switchlist and its moves for the caller's
 * organization, copies the command's layout flags into SwitchlistPdfOptions, asks the PDF service
 * for the bytes, and wraps them with a file name and content type. Every outcome comes back as a
 * result object with Success set rather than as a thrown exception, including a switchlist that is
 * not found and any exception.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Operations;

/// <summary>
/// Handler for GenerateSwitchlistPdfCommand.
/// </summary>
public class GenerateSwitchlistPdfCommandHandler : ICommandHandler<GenerateSwitchlistPdfCommand, GenerateSwitchlistPdfResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICarCardPdfService _pdfService;
    private readonly ILogger<GenerateSwitchlistPdfCommandHandler> _logger;

    public GenerateSwitchlistPdfCommandHandler(
        IApplicationDbContext context,
        ICarCardPdfService pdfService,
        ILogger<GenerateSwitchlistPdfCommandHandler> logger)
    {
        _context = context;
        _pdfService = pdfService;
        _logger = logger;
    }

    public async Task<GenerateSwitchlistPdfResult> HandleAsync(
        GenerateSwitchlistPdfCommand command,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Moves are included so the PDF service receives them from this one query. Matching on
            // OrganizationId makes an ID from another organization look the same as one that does
            // not exist, and DeletedAt == null skips soft-deleted switchlists.
            var switchlist = await _context.SwitchLists
                .Include(s => s.Moves)
                .FirstOrDefaultAsync(s =>
                    s.Id == command.SwitchlistId &&
                    s.OrganizationId == command.OrganizationId &&
                    s.DeletedAt == null,
                    cancellationToken);

            if (switchlist == null)
            {
                return new GenerateSwitchlistPdfResult
                {
                    Success = false,
                    ErrorMessage = "Switchlist not found"
                };
            }

            var options = new SwitchlistPdfOptions
            {
                Format = command.Format,
                IncludeTrackDiagram = command.IncludeTrackDiagram,
                IncludeTimingEstimates = command.IncludeTimingEstimates,
                IncludeCheckboxes = command.IncludeCheckboxes
            };

            var pdfBytes = await _pdfService.GenerateSwitchlistPdfAsync(switchlist, options, cancellationToken);

            // The stamp is UTC to the second, in year-month-day then hour-minute-second order, so
            // two PDFs for the same train symbol generated within the same second get the same
            // name.
            var fileName = $"Switchlist_{switchlist.TrainSymbol}_{DateTime.UtcNow:yyyyMMdd_HHmmss}.pdf";

            _logger.LogInformation("Generated switchlist PDF for {TrainSymbol} ({Bytes} bytes)", switchlist.TrainSymbol, pdfBytes.Length);

            return new GenerateSwitchlistPdfResult
            {
                Success = true,
                FileName = fileName,
                Content = pdfBytes,
                ContentType = "application/pdf"
            };
        }
        catch (Exception ex)
        {
            // Any exception from the query or the PDF service, cancellation included, is logged
            // with its details, while the caller only gets the generic message.
            _logger.LogError(ex, "Error generating switchlist PDF for {SwitchlistId}", command.SwitchlistId);
            return new GenerateSwitchlistPdfResult
            {
                Success = false,
                ErrorMessage = "An error occurred while generating the switchlist PDF"
            };
        }
    }
}
