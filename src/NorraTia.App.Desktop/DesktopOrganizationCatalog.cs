using NorraTia.Application.Common;
using NorraTia.Application.Queries.Organizations;
using NorraTia.App.Services;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// Desktop implementation of <see cref="IOrganizationCatalog"/>, bridging the
/// View Model to the <see cref="ListUserOrganizationsQuery"/> handler which
/// returns the current user's organizations.
/// </summary>
internal sealed class DesktopOrganizationCatalog : IOrganizationCatalog
{
    private readonly IDispatcher _dispatcher;

    public DesktopOrganizationCatalog(IDispatcher dispatcher) => _dispatcher = dispatcher;

    public async Task<IReadOnlyList<OrganizationInfo>> GetOrganizationsAsync(
        CancellationToken cancellationToken = default)
    {
        // One round trip per call, with no caching here, so each refresh re-queries.
        var orgs = await _dispatcher.QueryAsync(new ListUserOrganizationsQuery(), cancellationToken);

        // Blank or whitespace tiers are shown as "Free"; the role enum is flattened to its name so
        // the view never depends on the domain enum.
        return orgs.Select(o => new OrganizationInfo(
                Id: o.OrganizationId,
                Name: o.Name,
                RoleLabel: o.Role.ToString(),
                PlanLabel: string.IsNullOrWhiteSpace(o.SubscriptionTier) ? "Free" : o.SubscriptionTier,
                IsHome: o.IsHomeOrganization))
            .ToList();
    }
}
