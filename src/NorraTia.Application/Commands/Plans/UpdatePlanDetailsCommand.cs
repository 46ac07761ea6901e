/*
 * Changes the name and description of an existing subscription plan. The handler loads the plan by
 * id and returns a failed Result if it is absent. It checks the new name against other plans only
 * when the name differs, then applies both fields, updates the plan and commits. The description
 * is written on every call that gets past these checks.
 */
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Plans;

public class UpdatePlanDetailsCommand : ICommand<Result>
{
    public Guid PlanId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}

public class UpdatePlanDetailsCommandHandler : ICommandHandler<UpdatePlanDetailsCommand, Result>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly IUnitOfWork _unitOfWork;

    public UpdatePlanDetailsCommandHandler(
        IRepository<SubscriptionPlan> planRepository,
        IUnitOfWork unitOfWork)
    {
        _planRepository = planRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result> HandleAsync(UpdatePlanDetailsCommand command, CancellationToken cancellationToken = default)
    {
        var plan = await _planRepository.GetByIdAsync(command.PlanId, cancellationToken);
        
        if (plan == null)
        {
            return Result.Fail("Plan not found.");
        }

        // The duplicate-name check runs only when the name changes, so saving the same name does
        // not match the plan against itself.
        if (plan.Name != command.Name)
        {
            // The Id filter excludes the plan being edited, a second guard alongside the
            // name-change test above.
            var existingPlan = await _planRepository.FindAsync(
                p => p.Name == command.Name && p.Id != command.PlanId,
                cancellationToken);

            if (existingPlan.Any())
            {
                return Result.Fail("A plan with this name already exists.");
            }
        }

        // This handler does no empty-text check, so an omitted Name or Description reaches
        // UpdateDetails as an empty string.
        plan.UpdateDetails(command.Name, command.Description);

        await _planRepository.UpdateAsync(plan, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
