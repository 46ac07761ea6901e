/*
 * Validates and handles lifting a slow order. The handler loads the order only if it belongs to
 * the current tenant, calls Lift on it, saves, and returns the order's id and new status.
 */
using FluentValidation;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>
/// Lifts a slow order once the condition is cleared.
/// </summary>
public record LiftSlowOrderCommand : ICommand<Result<SlowOrderActionResult>>
{
    public Guid SlowOrderId { get; init; }
}

public class LiftSlowOrderCommandValidator : AbstractValidator<LiftSlowOrderCommand>
{
    public LiftSlowOrderCommandValidator()
    {
        RuleFor(x => x.SlowOrderId).NotEmpty();
    }
}

public class LiftSlowOrderCommandHandler : ICommandHandler<LiftSlowOrderCommand, Result<SlowOrderActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;

    public LiftSlowOrderCommandHandler(IApplicationDbContext context, ITenantService tenantService)
    {
        _context = context;
        _tenantService = tenantService;
    }

    public async Task<Result<SlowOrderActionResult>> HandleAsync(
        LiftSlowOrderCommand command,
        CancellationToken cancellationToken = default)
    {
        // Repeats the validator's empty-id rule, so the handler refuses an empty id before
        // touching the database.
        if (command.SlowOrderId == Guid.Empty)
            return Result<SlowOrderActionResult>.Failure("SlowOrderId is required.");

        var (order, error) = await EngineeringCommandSupport.LoadOwnedSlowOrderAsync(
            _context, _tenantService, command.SlowOrderId, cancellationToken);
        if (order is null)
            return Result<SlowOrderActionResult>.Failure(error!);

        try
        {
            // The command carries no user id, so Lift receives null, and an
            // InvalidOperationException from it becomes a failed result.
            order.Lift(null);
        }
        catch (InvalidOperationException ex)
        {
            return Result<SlowOrderActionResult>.Failure(ex.Message);
        }

        // This point is reached only when Lift succeeded, so a rejected lift never reaches
        // SaveChangesAsync.
        await _context.SaveChangesAsync(cancellationToken);
        return Result<SlowOrderActionResult>.Success(SlowOrderActionResult.From(order));
    }
}
