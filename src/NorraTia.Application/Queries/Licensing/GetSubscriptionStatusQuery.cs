// Desktop license-status polling query.
//
// Returns the entitlement state the desktop uses to gate paid-tier
// features and drive the grace-period UI warnings.
//
// The grace-period evaluation and effective-status computation lives
// in the subscription grace-period service so the same rule applies
// wherever the status is requested.

using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Services.Licensing;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Licensing;

/// <summary>
/// Defaults describe an unentitled state: tier "Free", status "None", no desktop access unless set.
/// </summary>
public sealed class SubscriptionStatusResult
{
    public bool IsPaid { get; init; }
    public string Tier { get; init; } = "Free";
    public string Status { get; init; } = "None";
    public DateTime? ExpiresAt { get; init; }
    public DateTime? TrialEndsAt { get; init; }
    public int? GraceDaysRemaining { get; init; }
    public bool DesktopAccessAllowed { get; init; }
}

public sealed class GetSubscriptionStatusQuery : IQuery<SubscriptionStatusResult>;

public sealed class GetSubscriptionStatusQueryHandler
    : IQueryHandler<GetSubscriptionStatusQuery, SubscriptionStatusResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ISubscriptionGracePeriodService _gracePeriodService;

    public GetSubscriptionStatusQueryHandler(
        IApplicationDbContext context,
        ISubscriptionGracePeriodService gracePeriodService)
    {
        _context = context;
        _gracePeriodService = gracePeriodService;
    }

    public async Task<SubscriptionStatusResult> HandleAsync(
        GetSubscriptionStatusQuery query, CancellationToken cancellationToken)
    {
        // The query has no organization filter, so it reads whatever subscriptions the context
        // exposes and picks the newest by CreatedAt among the seven listed statuses; a newer row in
        // another status is ignored.
        var subscription = await _context.OrganizationSubscriptions
            .Include(s => s.Plan)
            .Where(s => s.Status == SubscriptionStatus.Active
                     || s.Status == SubscriptionStatus.PendingCancellation
                     || s.Status == SubscriptionStatus.Trialing
                     || s.Status == SubscriptionStatus.PendingReactivation
                     || s.Status == SubscriptionStatus.PastDue
                     || s.Status == SubscriptionStatus.Unpaid
                     || s.Status == SubscriptionStatus.Paused)
            .OrderByDescending(s => s.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);

        // A null subscription is passed straight on, so the grace-period service decides the
        // result when nothing matches.
        var state = _gracePeriodService.ComputeState(subscription);

        return new SubscriptionStatusResult
        {
            IsPaid = state.IsPaid,
            Tier = state.Tier,
            Status = state.EffectiveStatus,
            ExpiresAt = state.ExpiresAt,
            TrialEndsAt = state.TrialEndsAt,
            GraceDaysRemaining = state.GraceDaysRemaining,
            DesktopAccessAllowed = state.DesktopAccessAllowed
        };
    }
}
