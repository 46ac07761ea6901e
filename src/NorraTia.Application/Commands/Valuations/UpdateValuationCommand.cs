using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Application.Commands.Valuations;

/// <summary>
/// Command to manually update a rolling stock valuation
/// </summary>
public class UpdateValuationCommand : ICommand<Guid>
{
    /// <summary>
    /// Rolling stock ID
    /// </summary>
    public Guid RollingStockId { get; set; }

    /// <summary>
    /// Estimated value in USD
    /// </summary>
    public decimal EstimatedValue { get; set; }

    /// <summary>
    /// Valuation source (Manual, AI, Research, CostBased)
    /// </summary>
    public ValuationSource Source { get; set; }

    /// <summary>
    /// Optional notes about the valuation
    /// </summary>
    public string? Notes { get; set; }

    /// <summary>
    /// Optional URL to source information
    /// </summary>
    public string? SourceUrl { get; set; }
}

/// <summary>
/// Handler for UpdateValuationCommand
/// </summary>
public class UpdateValuationCommandHandler : ICommandHandler<UpdateValuationCommand, Guid>
{
    private readonly IApplicationDbContext _context;

    public UpdateValuationCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    /// <summary>
    /// Each call adds a new Valuation row and never edits an existing one. It returns the new
    /// record's ID, and errors are thrown as InvalidOperationException rather than returned.
    /// </summary>
    public async Task<Guid> HandleAsync(UpdateValuationCommand command, CancellationToken cancellationToken)
    {
        // Get current tenant ID from context
        var organizationId = _context.CurrentTenantId
            ?? throw new InvalidOperationException("No organization context");

        // Verify rolling stock exists and is not deleted
        var rollingStock = await _context.RollingStocks
            .FirstOrDefaultAsync(r => r.Id == command.RollingStockId && r.DeletedAt == null, cancellationToken);

        // Soft-deleted rolling stock, meaning DeletedAt is set, is treated the same as a missing
        // one. The organization comes from the context, never from the command.
        if (rollingStock == null)
        {
            throw new InvalidOperationException($"Rolling stock {command.RollingStockId} not found");
        }

        // Create valuation record
        var valuation = new Valuation(
            organizationId: organizationId,
            rollingStockId: command.RollingStockId,
            estimatedValue: command.EstimatedValue,
            source: command.Source,
            notes: command.Notes,
            sourceUrl: command.SourceUrl);

        // EstimatedValue, Source and the optional fields are passed through without checks in this
        // handler.
        _context.Valuations.Add(valuation);
        await _context.SaveChangesAsync(cancellationToken);

        return valuation.Id;
    }
}
