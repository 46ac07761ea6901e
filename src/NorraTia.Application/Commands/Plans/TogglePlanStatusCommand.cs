/*
 * Flips a subscription plan between active and inactive. The handler loads the plan by id and
 * fails with a message if none exists. Otherwise it calls the opposite of the plan's current
 * state, saves the plan through the repository and commits the unit of work.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Plans;

public class TogglePlanStatusCommand : ICommand<Result>
{
    public Guid PlanId { get; set; }
}

public class TogglePlanStatusCommandHandler : ICommandHandler<TogglePlanStatusCommand, Result>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly IUnitOfWork _unitOfWork;

    public TogglePlanStatusCommandHandler(
        IRepository<SubscriptionPlan> planRepository,
        IUnitOfWork unitOfWork)
    {
        _planRepository = planRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result> HandleAsync(TogglePlanStatusCommand command, CancellationToken cancellationToken = default)
    {
        var plan = await _planRepository.GetByIdAsync(command.PlanId, cancellationToken);
        
        if (plan == null)
        {
            return Result.Fail("Plan not found.");
        }

        // This toggles rather than sets, so sending the same command twice restores the original
        // state.
        if (plan.IsActive)
        {
            plan.Deactivate();
        }
        else
        {
            plan.Activate();
        }

        await _planRepository.UpdateAsync(plan, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
