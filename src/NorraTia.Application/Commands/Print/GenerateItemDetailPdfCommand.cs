/*
 * Generates a detail PDF for a single inventory item. The handler passes the organization id, item
 * id and detail print options to the print service and returns its result unchanged, logging the
 * item id before and after. It uses the same options type as the batch command but takes one id
 * and reports its own operation code through ITrackedCommand.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Print;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Print;

/// <summary>
/// Command to generate PDF for a single inventory item detail
/// </summary>
public class GenerateItemDetailPdfCommand : ICommand<PrintResultDto>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public Guid ItemId { get; set; }
    public ItemDetailPrintOptions Options { get; set; } = new();
    
    public string OperationCode => "DOC_ITEM_PDF";
}

/// <summary>
/// Handler for GenerateItemDetailPdfCommand
/// </summary>
public class GenerateItemDetailPdfCommandHandler : ICommandHandler<GenerateItemDetailPdfCommand, PrintResultDto>
{
    private readonly IInventoryPrintService _printService;
    private readonly ILogger<GenerateItemDetailPdfCommandHandler> _logger;

    public GenerateItemDetailPdfCommandHandler(
        IInventoryPrintService printService,
        ILogger<GenerateItemDetailPdfCommandHandler> logger)
    {
        _printService = printService;
        _logger = logger;
    }

    public async Task<PrintResultDto> HandleAsync(GenerateItemDetailPdfCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Handling GenerateItemDetailPdfCommand for item {ItemId}",
            request.ItemId);

        // The organization id goes along with the item id. Failures from the service are not
        // caught and propagate to the caller.
        var result = await _printService.GenerateDetailPdfAsync(
            request.OrganizationId,
            request.ItemId,
            request.Options,
            cancellationToken);

        _logger.LogInformation(
            "Generated item detail PDF for item {ItemId}",
            request.ItemId);

        return result;
    }
}
