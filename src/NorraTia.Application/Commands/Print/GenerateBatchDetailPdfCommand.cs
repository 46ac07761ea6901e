/*
 * Generates one PDF covering several inventory items. The command carries the organization, the
 * item ids and the detail print options, and the handler passes them unchanged to the print
 * service. It logs the requested count before the call and the service-reported item count after.
 * A fixed operation code identifies the command through ITrackedCommand.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Print;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Print;

/// <summary>
/// Command to generate PDF for multiple inventory items
/// </summary>
public class GenerateBatchDetailPdfCommand : ICommand<PrintResultDto>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public List<Guid> ItemIds { get; set; } = new();
    public ItemDetailPrintOptions Options { get; set; } = new();
    
    public string OperationCode => "DOC_BATCH_PDF";
}

/// <summary>
/// Handler for GenerateBatchDetailPdfCommand
/// </summary>
public class GenerateBatchDetailPdfCommandHandler : ICommandHandler<GenerateBatchDetailPdfCommand, PrintResultDto>
{
    private readonly IInventoryPrintService _printService;
    private readonly ILogger<GenerateBatchDetailPdfCommandHandler> _logger;

    public GenerateBatchDetailPdfCommandHandler(
        IInventoryPrintService printService,
        ILogger<GenerateBatchDetailPdfCommandHandler> logger)
    {
        _printService = printService;
        _logger = logger;
    }

    public async Task<PrintResultDto> HandleAsync(GenerateBatchDetailPdfCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Handling GenerateBatchDetailPdfCommand for {Count} items",
            request.ItemIds.Count);

        // Nothing is validated here, so an empty ItemIds list goes straight to the service. Any
        // exception the service throws propagates to the caller.
        var result = await _printService.GenerateBatchDetailPdfAsync(
            request.OrganizationId,
            request.ItemIds,
            request.Options,
            cancellationToken);

        // This count comes from the service result, so it may differ from the number of ids
        // requested.
        _logger.LogInformation(
            "Generated batch detail PDF with {ItemCount} items",
            result.ItemCount);

        return result;
    }
}
