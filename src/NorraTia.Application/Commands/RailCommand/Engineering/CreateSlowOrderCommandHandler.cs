/*
 * Issues a slow order on a layout edge for the current tenant. The validator checks the ids, the
 * cause, the speed range and the reason length, and the handler rechecks the tenant and ids before
 * building the entity through SlowOrderLog.Create. The handler inserts and saves the order, then
 * emits a slow-order-issued causal event stamped with the order's IssuedAt. Argument errors from
 * Create come back as a failed Result. Emission runs only after the save, so an emit failure
 * cannot undo the stored order.
 */
using FluentValidation;
using NorraTia.Application.CausalRules.Emission;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.RailCommand.Engineering;

/// <summary>Issues a new slow order.</summary>
public record CreateSlowOrderCommand : ICommand<Result<SlowOrderActionResult>>
{
    public Guid LayoutId { get; init; }
    public Guid EdgeId { get; init; }
    public int RestrictedSpeedMph { get; init; }
    public int NormalSpeedMph { get; init; }
    public decimal AffectedLengthFt { get; init; }
    public NorraTia.Domain.Enums.RailCommand.SlowOrderCause Cause { get; init; }
    public Guid? IssuedByUserId { get; init; }
    public string? Reason { get; init; }
}

/// <summary>Validator for <see cref="CreateSlowOrderCommand"/>.</summary>
public class CreateSlowOrderCommandValidator : AbstractValidator<CreateSlowOrderCommand>
{
    public CreateSlowOrderCommandValidator()
    {
        RuleFor(x => x.LayoutId).NotEmpty();
        RuleFor(x => x.EdgeId).NotEmpty();
        RuleFor(x => x.Cause).IsInEnum();
        RuleFor(x => x.RestrictedSpeedMph).GreaterThanOrEqualTo(0);
        RuleFor(x => x.NormalSpeedMph).GreaterThan(0);
        // Cross-field rule: with NormalSpeedMph 40, a RestrictedSpeedMph of 25 passes while 40
        // fails, because the restriction must be strictly lower; 0 is still allowed by the rule
        // above.
        RuleFor(x => x.RestrictedSpeedMph).LessThan(x => x.NormalSpeedMph).WithMessage("RestrictedSpeedMph must be below NormalSpeedMph.");
        // A zero length passes; only negative lengths are rejected.
        RuleFor(x => x.AffectedLengthFt).GreaterThanOrEqualTo(0);
        RuleFor(x => x.Reason).MaximumLength(1000);
    }
}

/// <summary>
/// Handler for <see cref="CreateSlowOrderCommand"/>. Inserts a typed <see cref="SlowOrderLog"/> and emits
/// the slow-order-issued causal event.
/// </summary>
public class CreateSlowOrderCommandHandler : ICommandHandler<CreateSlowOrderCommand, Result<SlowOrderActionResult>>
{
    private readonly IApplicationDbContext _context;
    private readonly ITenantService _tenantService;
    private readonly ICausalEventEmitter _causalEventEmitter;

    public CreateSlowOrderCommandHandler(IApplicationDbContext context, ITenantService tenantService, ICausalEventEmitter causalEventEmitter)
    {
        _context = context;
        _tenantService = tenantService;
        _causalEventEmitter = causalEventEmitter;
    }

    public async Task<Result<SlowOrderActionResult>> HandleAsync(CreateSlowOrderCommand command, CancellationToken cancellationToken = default)
    {
        var tenantId = _tenantService.GetCurrentTenantId();
        // An empty tenant id means there is no tenant context, so the handler stops before the id
        // checks and any database work.
        if (tenantId == Guid.Empty)
            return Result<SlowOrderActionResult>.Failure("No active tenant.");
        if (command.LayoutId == Guid.Empty)
            return Result<SlowOrderActionResult>.Failure("LayoutId is required.");
        if (command.EdgeId == Guid.Empty)
            return Result<SlowOrderActionResult>.Failure("EdgeId is required.");

        SlowOrderLog order;
        try
        {
            order = SlowOrderLog.Create(
                tenantId,
                command.LayoutId,
                command.EdgeId,
                command.RestrictedSpeedMph,
                command.NormalSpeedMph,
                command.AffectedLengthFt,
                command.Cause,
                issuedByUserId: command.IssuedByUserId,
                reason: command.Reason);
        }
        catch (ArgumentException ex)
        {
            // Nothing has been added to the context yet, so returning here leaves no pending
            // insert behind.
            return Result<SlowOrderActionResult>.Failure(ex.Message);
        }

        // Add and save come first because the order must be committed before the event that refers
        // to it is emitted.
        _context.SlowOrderLogs.Add(order);
        await _context.SaveChangesAsync(cancellationToken);

        // Fires after the save above succeeds. Emission failures are swallowed; cancellation propagates.
        try
        {
            await _causalEventEmitter.EmitSlowOrderIssuedAsync(order, order.IssuedAt, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so a cancelled request still ends as cancelled, even though the order is
            // already saved at this point.
            throw;
        }
        catch
        {
            // Swallow-and-proceed: the slow order has already been committed.
        }

        // Success is returned whether or not emission worked, and the summary is built from the
        // saved order.
        return Result<SlowOrderActionResult>.Success(SlowOrderActionResult.From(order));
    }
}
