using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class UpdateOdometerCommand : ICommand<UpdateOdometerResult>
{
    public Guid RollingStockId { get; set; }
    public decimal DeltaMiles { get; set; }
}

public class UpdateOdometerResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class UpdateOdometerCommandHandler : ICommandHandler<UpdateOdometerCommand, UpdateOdometerResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public UpdateOdometerCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<UpdateOdometerResult> HandleAsync(UpdateOdometerCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        if (tenantId is null)
        {
            return new UpdateOdometerResult
            {
                Success = false,
                ErrorMessage = "No organization context available."
            };
        }

        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(
                rs => rs.Id == command.RollingStockId
                      && rs.OrganizationId == tenantId.Value
                      && rs.DeletedAt == null,
                cancellationToken);

        if (rollingStock == null)
        {
            return new UpdateOdometerResult
            {
                Success = false,
                ErrorMessage = "Rolling stock not found or does not belong to your organization."
            };
        }

        rollingStock.IncrementOdometer(command.DeltaMiles, timestamp: DateTime.UtcNow);
        await _context.SaveChangesAsync(cancellationToken);

        return new UpdateOdometerResult { Success = true };
    }
}
