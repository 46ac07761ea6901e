/*
 * Records a calibration run for a rolling stock item. The organization comes from the tenant
 * service, not from the command. The item must belong to that organization and not be
 * soft-deleted. The run is written only to the logger: no entity is added and no save occurs, so a
 * success result means only that the checks passed and the log call was made.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand;

public class LogCalibrationRunCommand : ICommand<LogCalibrationRunResult>
{
    public Guid RollingStockId { get; set; }
    public string Method { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

public class LogCalibrationRunResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class LogCalibrationRunCommandHandler : ICommandHandler<LogCalibrationRunCommand, LogCalibrationRunResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ILogger<LogCalibrationRunCommandHandler> _logger;

    public LogCalibrationRunCommandHandler(
        IApplicationDbContext context, 
        ITenantService tenantService,
        ILogger<LogCalibrationRunCommandHandler> logger)
    {
        _context = context;
        _tenantService = tenantService;
        _logger = logger;
    }

    public async Task<LogCalibrationRunResult> HandleAsync(LogCalibrationRunCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.CurrentTenantId;
        // With no tenant in context, the handler stops here before any database query.
        if (tenantId == null)
        {
            return new LogCalibrationRunResult { Success = false, ErrorMessage = "No organization context available." };
        }

        // Verify ownership
        var rollingStockExists = await _context.RollingStocks.AnyAsync(
            rs => rs.Id == command.RollingStockId && rs.OrganizationId == tenantId.Value && rs.DeletedAt == null, 
            cancellationToken);

        if (!rollingStockExists)
        {
            return new LogCalibrationRunResult { Success = false, ErrorMessage = "Rolling stock not found or does not belong to your organization." };
        }

        // The named placeholders become structured log properties, filled in order by
        // RollingStockId, Method and Timestamp. Method is logged as given, including when it is
        // empty.
        _logger.LogInformation(
            "Calibration run logged for RollingStock {RollingStockId} using method '{Method}' at {Timestamp}",
            command.RollingStockId,
            command.Method,
            command.Timestamp);

        return new LogCalibrationRunResult
        {
            Success = true
        };
    }
}
