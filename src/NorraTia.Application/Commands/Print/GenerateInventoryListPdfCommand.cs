/*
 * Generates a PDF listing an organization's inventory. The handler forwards the organization id
 * and list options to the print service, logs before and after, and returns the service's result
 * as is. Because the command names no items, item selection is left to the service and the
 * options. A fixed operation code identifies the command through ITrackedCommand.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.DTOs.Print;
using NorraTia.Application.Interfaces;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Print;

/// <summary>
/// Command to generate PDF for inventory items list
/// </summary>
public class GenerateInventoryListPdfCommand : ICommand<PrintResultDto>, ITrackedCommand
{
    public Guid OrganizationId { get; set; }
    public InventoryListPrintOptions Options { get; set; } = new();
    
    public string OperationCode => "DOC_INV_LIST";
}

/// <summary>
/// Handler for GenerateInventoryListPdfCommand
/// </summary>
public class GenerateInventoryListPdfCommandHandler : ICommandHandler<GenerateInventoryListPdfCommand, PrintResultDto>
{
    private readonly IInventoryPrintService _printService;
    private readonly ILogger<GenerateInventoryListPdfCommandHandler> _logger;

    public GenerateInventoryListPdfCommandHandler(
        IInventoryPrintService printService,
        ILogger<GenerateInventoryListPdfCommandHandler> logger)
    {
        _printService = printService;
        _logger = logger;
    }

    public async Task<PrintResultDto> HandleAsync(GenerateInventoryListPdfCommand request, CancellationToken cancellationToken)
    {
        _logger.LogInformation(
            "Handling GenerateInventoryListPdfCommand for organization {OrgId}",
            request.OrganizationId);

        // Exceptions from the service are not caught here and reach the caller; the cancellation
        // token is passed through.
        var result = await _printService.GenerateListPdfAsync(
            request.OrganizationId,
            request.Options,
            cancellationToken);

        _logger.LogInformation(
            "Generated inventory list PDF with {ItemCount} items",
            result.ItemCount);

        return result;
    }
}
