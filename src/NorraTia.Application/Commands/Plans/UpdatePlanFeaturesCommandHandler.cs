/*
 * Loads a subscription plan by id and applies the command's features through the plan's own
 * UpdateFeatures method. It then passes the plan to the repository and commits through the unit of
 * work.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Plans;

public class UpdatePlanFeaturesCommandHandler : ICommandHandler<UpdatePlanFeaturesCommand, Result>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdatePlanFeaturesCommandHandler(
        IRepository<SubscriptionPlan> planRepository, 
        IUnitOfWork unitOfWork)
    {
        _planRepository = planRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result> HandleAsync(UpdatePlanFeaturesCommand command, CancellationToken cancellationToken = default)
    {
        var plan = await _planRepository.GetByIdAsync(command.PlanId, cancellationToken);
        // A missing plan returns a failed Result instead of throwing, and nothing is committed.
        if (plan == null) 
            return Result.Fail("Plan not found.");

        plan.UpdateFeatures(command.Features);

        await _planRepository.UpdateAsync(plan, cancellationToken);
        // The commit follows the repository update, and Result.Ok is returned only after both have
        // completed.
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
