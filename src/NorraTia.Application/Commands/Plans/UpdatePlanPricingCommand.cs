/*
 * Defines a pricing change for a subscription plan, with prices as whole cents and an optional
 * annual price. Its handler loads the plan, applies the prices through UpdatePricing and commits
 * through the unit of work.
 */
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Plans;

public class UpdatePlanPricingCommand : ICommand<Result>
{
    public Guid PlanId { get; set; }
    public int MonthlyPriceCents { get; set; }
    /// <summary>
    /// A null value is passed to UpdatePricing as it is.
    /// </summary>
    public int? AnnualPriceCents { get; set; }
}

public class UpdatePlanPricingCommandHandler : ICommandHandler<UpdatePlanPricingCommand, Result>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdatePlanPricingCommandHandler(
        IRepository<SubscriptionPlan> planRepository, 
        IUnitOfWork unitOfWork)
    {
        _planRepository = planRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result> HandleAsync(UpdatePlanPricingCommand command, CancellationToken cancellationToken = default)
    {
        var plan = await _planRepository.GetByIdAsync(command.PlanId, cancellationToken);
        // An unknown id returns a failed Result before any change or commit.
        if (plan == null) 
            return Result.Fail("Plan not found.");

        plan.UpdatePricing(command.MonthlyPriceCents, command.AnnualPriceCents);

        await _planRepository.UpdateAsync(plan, cancellationToken);
        // The commit follows the repository update and uses the same token, and Result.Ok is
        // returned only after it completes.
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
