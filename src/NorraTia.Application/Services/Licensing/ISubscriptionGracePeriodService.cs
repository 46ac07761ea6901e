namespace NorraTia.Application.Services.Licensing;

/// <summary>
/// Computes the dunning state of an organization's subscription.
/// </summary>
public interface ISubscriptionGracePeriodService
{
    /// <summary>
    /// Returns the dunning state of <paramref name="subscription"/>.
    /// </summary>
    /// <param name="subscription">The subscription to evaluate.</param>
    /// <returns>The current <see cref="GracePeriodState"/> for this subscription.</returns>
    GracePeriodState ComputeState(Domain.Entities.OrganizationSubscription subscription);
}
