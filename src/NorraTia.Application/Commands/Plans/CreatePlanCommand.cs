/*
 * Creates a subscription plan from a request. The handler rejects a name that is already taken,
 * then builds the plan from the command's fields. It then applies the optional annual price and
 * the inactive state, adds the plan, and commits. A taken name yields a failed Result rather than
 * an exception, and nothing is added in that case.
 */
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Plans;

public class CreatePlanCommand : ICommand<Result>
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public SubscriptionTier Tier { get; set; }
    public PlanType PlanType { get; set; }
    public int? TrialDurationDays { get; set; }
    
    /// <summary>
    /// Prices are whole cents, and MonthlyPriceCents always goes to Create, while a null
    /// AnnualPriceCents leaves UpdatePricing uncalled.
    /// </summary>
    public int MonthlyPriceCents { get; set; }
    public int? AnnualPriceCents { get; set; }
    
    public PlanFeatures Features { get; set; } = new();
    
    /// <summary>
    /// Defaults to false, so a command that never sets IsActive produces a deactivated plan.
    /// </summary>
    public bool IsActive { get; set; }
    public int DisplayOrder { get; set; } = 0;
}

public class CreatePlanCommandHandler : ICommandHandler<CreatePlanCommand, Result>
{
    private readonly IRepository<SubscriptionPlan> _planRepository;
    private readonly IUnitOfWork _unitOfWork;

    public CreatePlanCommandHandler(
        IRepository<SubscriptionPlan> planRepository,
        IUnitOfWork unitOfWork)
    {
        _planRepository = planRepository;
        _unitOfWork = unitOfWork;
    }

    /// <summary>
    /// Names must be unique, and the check is an exact comparison on Name.
    /// </summary>
    public async Task<Result> HandleAsync(CreatePlanCommand command, CancellationToken cancellationToken = default)
    {
        // Only whether the lookup yields any plan matters here, and the matching plans themselves
        // are not used.
        var existingPlan = await _planRepository.FindAsync(
            p => p.Name == command.Name,
            cancellationToken);

        if (existingPlan.Any())
        {
            return Result.Fail("A plan with this name already exists.");
        }

        var plan = SubscriptionPlan.Create(
            command.Name,
            command.Description,
            command.Tier,
            command.PlanType,
            command.MonthlyPriceCents,
            command.Features,
            command.DisplayOrder,
            command.TrialDurationDays);

        // Annual pricing is applied after Create, with the monthly price passed again unchanged.
        if (command.AnnualPriceCents.HasValue)
        {
            plan.UpdatePricing(command.MonthlyPriceCents, command.AnnualPriceCents);
        }

        // Deactivation happens before saving, so an inactive plan is never persisted as active.
        if (!command.IsActive)
        {
            plan.Deactivate();
        }

        // AddAsync comes before CommitAsync, and the plan is passed to the repository only after
        // all changes to it are made.
        await _planRepository.AddAsync(plan, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
