/*
 * Creates a club as an Organization of type Club. It first validates the name, slug and
 * description, then checks that no live club already has the slug, that the creator's subscription
 * tier qualifies and that the tier's club limit is not yet reached. It then builds the
 * organization, sets its details and optional featured flag, and records the creator as Owner. A
 * single save writes the club and the membership together. The context comes from a factory for
 * this call and is disposed in the finally block.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Organizations;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Unified club service. Every club is an Organization of Type = Club.
/// Members are OrganizationMembership records.
/// </summary>
public partial class ClubService : IClubService
{

    /// <summary>
    /// Input problems throw ArgumentException before any database work; slug, subscription, limit
    /// and user failures throw InvalidOperationException.
    /// </summary>
    public async Task<Organization> CreateClubAsync(
        string name,
        string? slug,
        Guid creatorId,
        ClubCategory category,
        string? description = null,
        ClubPrivacy privacy = ClubPrivacy.Public)
    {
        // Validate name
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Club name is required", nameof(name));

        // The accepted length is 3 to 100 characters inclusive, so "AB" is rejected and a
        // 100-character name passes.
        if (name.Length < 3)
            throw new ArgumentException($"Club name must be at least {3} characters", nameof(name));

        if (name.Length > 100)
            throw new ArgumentException($"Club name cannot exceed {100} characters", nameof(name));

        // Validate slug
        if (string.IsNullOrWhiteSpace(slug))
            throw new ArgumentException("Club slug is required", nameof(slug));

        if (slug.Length > 100)
            throw new ArgumentException($"Club slug cannot exceed {100} characters", nameof(slug));

        if (!IsValidSlug(slug))
            throw new ArgumentException("Slug must contain only lowercase letters, numbers, and hyphens", nameof(slug));

        // Validate description
        if (!string.IsNullOrEmpty(description) && description.Length > 5000)
            throw new ArgumentException($"Description cannot exceed {5000} characters", nameof(description));

        // The finally block disposes this context on every path, whether the method returns or
        // throws.
        var context = await _contextFactory.CreateDbContextAsync();
        try
        {
            // Check slug uniqueness
            var slugExists = await context.Organizations
                .Where(c => c.Type == OrganizationType.Club && c.DeletedAt == null)
                .FirstOrDefaultAsync(c => c.Slug == slug.ToLowerInvariant());

            // Clubs with DeletedAt set are excluded from the lookup, so a soft-deleted club's slug
            // can be taken again. The lookup compares against the lowercased slug.
            if (slugExists != null)
                throw new InvalidOperationException($"A club with slug '{slug}' already exists");

            // Enforce the Club subscription tier (or an approved trial) and the
            // per-tier club limit.
            var creatorSubscription = await _featureService.GetSubscriptionAsync(creatorId);
            // A creator with no subscription reaches the gate with a null tier.
            if (!OrganizationTypeGate.QualifiesToBe(OrganizationType.Club, creatorSubscription?.Tier))
                throw new InvalidOperationException(
                    "Creating a club requires a Club subscription or an approved trial. Please contact us to set one up.");

            // Counts only live clubs where the creator holds an active Owner membership. Inactive
            // memberships and deleted clubs do not count toward the limit.
            var existingClubCount = await context.OrganizationMemberships
                .Where(m => m.UserId == creatorId && m.Role == OrganizationRole.Owner && m.Status == MemberStatus.Active)
                .Join(
                    context.Organizations.Where(o => o.Type == OrganizationType.Club && o.DeletedAt == null),
                    m => m.OrganizationId,
                    o => o.Id,
                    (m, o) => o)
                .CountAsync();

            // A null subscription and any tier not listed fall to the limit of 1. For example, a
            // Starter creator who owns 3 clubs fails the check below because 3 >= 3, and one who
            // owns 2 passes.
            var maxClubs = creatorSubscription?.Tier switch
            {
                SubscriptionTier.Solo => 1,
                SubscriptionTier.Starter => 3,
                SubscriptionTier.Professional => 10,
                SubscriptionTier.Business => 50,
                SubscriptionTier.Corporate => 50,
                SubscriptionTier.Enterprise => int.MaxValue,
                _ => 1
            };

            if (existingClubCount >= maxClubs)
            {
                // The message names the tier as "Basic" when the creator has no subscription.
                var tier = creatorSubscription?.Tier.ToString() ?? "Basic";
                throw new InvalidOperationException(
                    $"You have reached the maximum number of clubs ({maxClubs}) for the {tier} tier. Please upgrade to create more clubs.");
            }

            var creator = await context.Users.FindAsync(creatorId);
            if (creator == null)
                throw new InvalidOperationException("User not found");

            // The club's email falls back to an empty string when the creator has none.
            var clubOrg = Organization.Create(
                name: name,
                type: OrganizationType.Club,
                email: creator.Email ?? ""
            );

            clubOrg.UpdateDetails(name: name, type: OrganizationType.Club, description: description);
            clubOrg.SetClubDetails(category: category, privacy: privacy, slug: slug, creatorId: creatorId);

            // Featured placement is a perk of the higher tiers: auto-feature the creator's own
            // public clubs.
            if (creatorSubscription != null && creatorSubscription.Tier >= SubscriptionTier.Professional)
                clubOrg.SetFeatured(privacy == ClubPrivacy.Public);

            context.Organizations.Add(clubOrg);

            // The membership reads clubOrg.Id before anything is saved.
            var membership = OrganizationMembership.Create(
                userId: creatorId,
                organizationId: clubOrg.Id,
                role: OrganizationRole.Owner
            );
            context.OrganizationMemberships.Add(membership);

            // The single save persists both the new organization and its Owner membership.
            await context.SaveChangesAsync();

            _logger.LogInformation("User {CreatorId} created club organization {ClubId} with name {Name}",
                creatorId, clubOrg.Id, name);

            return clubOrg;
        }
        finally
        {
            await context.DisposeAsync();
        }
    }
}
