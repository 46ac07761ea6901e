/*
 * Declares a parameterless query that returns the organizations available to a user, each with a
 * role, primary and home flags, and an optional subscription tier.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Queries.Organizations;

public class ListUserOrganizationsQuery : IQuery<List<UserOrganizationResult>>
{
}

public class UserOrganizationResult
{
    public Guid OrganizationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public OrganizationRole Role { get; set; }
    public bool IsPrimary { get; set; }
    public bool IsHomeOrganization { get; set; }
    public string? SubscriptionTier { get; set; }
}
