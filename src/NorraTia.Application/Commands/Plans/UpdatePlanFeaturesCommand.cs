/*
 * Carries a plan id and its new feature set, which defaults to a fresh instance rather than null.
 */
using NorraTia.Domain.ValueObjects;
using NorraTia.SharedKernel;
using NorraTia.Domain.Entities;
using NorraTia.Application.Interfaces;

namespace NorraTia.Application.Commands.Plans;

public class UpdatePlanFeaturesCommand : ICommand<Result>
{
    public Guid PlanId { get; set; }
    public PlanFeatures Features { get; set; } = new();
}
