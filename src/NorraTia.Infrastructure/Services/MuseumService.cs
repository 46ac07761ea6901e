/*
 * Creates and looks up museum organizations in a tenant database, and each operation opens its own
 * short-lived context from the factory. Creation checks every argument before it touches the
 * database. It then checks that the slug is not taken by a live museum, loads the creator and
 * applies the subscription gate. Finally it saves the organization together with an owner
 * membership. Both lookups use the same filter, museum-type rows that are not soft-deleted, and
 * both load the members eagerly. They differ in how they report a missing museum and errors.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Constants;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Organizations;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services
{
    public class MuseumService : IMuseumService
    {
        private readonly IDbContextFactory<TenantDbContext> _contextFactory;
        private readonly ILogger<MuseumService> _logger;
        private readonly IFeatureService _featureService;
        /// <summary>
        /// These limits are used only by CreateMuseumAsync. A name of 3 to 200 characters passes,
        /// so "Art" is accepted and "Ar" is rejected.
        /// </summary>
        private const int MaxNameLength = 200;
        private const int MinNameLength = 3;
        private const int MaxSlugLength = 100;
        private const int MaxDescriptionLength = 5000;

        public MuseumService(
            IDbContextFactory<TenantDbContext> contextFactory,
            ILogger<MuseumService> logger,
            IFeatureService featureService)
        {
            _contextFactory = contextFactory;
            _logger = logger;
            _featureService = featureService;
        }

        public async Task<Organization> CreateMuseumAsync(
            string name,
            string slug,
            Guid creatorId,
            string city,
            string country,
            string? description = null,
            string? website = null)
        {
            // The checks run in order and the first failure throws. All of them run before any
            // context is created, so bad input costs no database work. Strings made only of
            // whitespace count as missing.
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentException("Museum name is required", nameof(name));
            }
            if (name.Length < MinNameLength)
            {
                throw new ArgumentException($"Museum name must be at least {MinNameLength} characters", nameof(name));
            }
            if (name.Length > MaxNameLength)
            {
                throw new ArgumentException($"Museum name cannot exceed {MaxNameLength} characters", nameof(name));
            }
            if (string.IsNullOrWhiteSpace(slug))
            {
                throw new ArgumentException("Museum URL slug is required", nameof(slug));
            }
            if (slug.Length > MaxSlugLength)
            {
                throw new ArgumentException($"Museum slug cannot exceed {MaxSlugLength} characters", nameof(slug));
            }
            // IsValidSlug accepts only lowercase ASCII letters, digits and hyphens.
            // "old-town-museum" passes, while "Old Town" fails on both the capital letters and the
            // space.
            if (!IsValidSlug(slug))
            {
                throw new ArgumentException("Slug must contain only lowercase letters, numbers, and hyphens", nameof(slug));
            }
            if (string.IsNullOrWhiteSpace(city))
            {
                throw new ArgumentException("City is required", nameof(city));
            }
            if (string.IsNullOrWhiteSpace(country))
            {
                throw new ArgumentException("Country is required", nameof(country));
            }
            // A null or empty description skips the limit, and one of 5001 characters throws.
            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
            {
                throw new ArgumentException($"Description cannot exceed {MaxDescriptionLength} characters", nameof(description));
            }

            await using var context = await _contextFactory.CreateDbContextAsync();

            // Uniqueness is checked only against museums that are not soft-deleted. A slug held by
            // a deleted museum or by another organization type does not block creation. After the
            // pattern check the slug is already lowercase, so lowering it here leaves it
            // unchanged.
            var existingMuseum = await context.Organizations
                .Where(o => o.Type == OrganizationType.Museum && o.DeletedAt == null)
                .FirstOrDefaultAsync(o => o.Slug == slug.ToLowerInvariant());

            if (existingMuseum != null)
            {
                throw new InvalidOperationException($"A museum with slug '{slug}' already exists");
            }

            // The creator must exist even when exempt from the gate below, because the creator's
            // email seeds the organization.
            var creator = await context.Users.FindAsync(creatorId);
            if (creator == null)
            {
                throw new InvalidOperationException("User not found");
            }

            // Qualification gate (the system user is exempt).
            // User-created Museum orgs need a Museum subscription or an
            // approved trial.
            if (creatorId != SystemEntityIds.SystemUser)
            {
                // When there is no subscription, a null tier is passed on, and the gate alone
                // decides whether that qualifies.
                var sub = await _featureService.GetSubscriptionAsync(creatorId);
                if (!OrganizationTypeGate.QualifiesToBe(OrganizationType.Museum, sub?.Tier))
                {
                    throw new InvalidOperationException(
                        "Creating a museum requires a Museum subscription or an approved trial. " +
                        "Please contact us to set one up.");
                }
            }

            // A null creator email is stored as an empty string.
            var museumOrg = Organization.Create(
                name: name,
                type: OrganizationType.Museum,
                email: creator.Email ?? string.Empty
            );

            museumOrg.UpdateDetails(
                name: name,
                type: OrganizationType.Museum,
                description: description,
                website: website
            );

            museumOrg.UpdateAddressFields(
                addressLine1: null,
                addressLine2: null,
                city: city,
                postalCode: null,
                state: null,
                country: country
            );

            museumOrg.SetSlug(slug);
            museumOrg.AllowPublicView = true;

            context.Organizations.Add(museumOrg);

            // The creator becomes the owner, and this membership is marked primary.
            var membership = OrganizationMembership.Create(
                userId: creatorId,
                organizationId: museumOrg.Id,
                role: OrganizationRole.Owner,
                isPrimary: true
            );
            context.OrganizationMemberships.Add(membership);

            // The organization and the membership are saved by one SaveChangesAsync call. With a
            // relational provider, either both rows are written or neither is.
            await context.SaveChangesAsync();

            _logger.LogInformation(
                "User {CreatorId} created museum organization {MuseumId} with name {Name}",
                creatorId, museumOrg.Id, name);

            return museumOrg;
        }

        public async Task<Result<Organization>> GetMuseumAsync(Guid organizationId)
        {
            try
            {
                await using var context = await _contextFactory.CreateDbContextAsync();
                
                var org = await context.Organizations
                    .Include(o => o.Members)
                    .Where(o => o.Type == OrganizationType.Museum && o.DeletedAt == null)
                    .FirstOrDefaultAsync(o => o.Id == organizationId);
                
                // A missing museum and an exception both come back as failures. An exception is
                // logged first, and its own message becomes the failure text.
                return org != null 
                    ? Result<Organization>.Success(org) 
                    : Result<Organization>.Failure("Museum not found");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error getting museum: {OrganizationId}", organizationId);
                return Result<Organization>.Failure(ex.Message);
            }
        }

        public async Task<Organization?> GetMuseumBySlugAsync(string slug)
        {
            await using var context = await _contextFactory.CreateDbContextAsync();
            
            // Unlike GetMuseumAsync, this returns null when nothing matches and lets exceptions
            // propagate. The input is lowercased first, so "Old-Town" looks up the same value as
            // "old-town".
            return await context.Organizations
                .Include(o => o.Members)
                .Where(o => o.Type == OrganizationType.Museum && o.DeletedAt == null)
                .FirstOrDefaultAsync(o => o.Slug == slug.ToLowerInvariant());
        }

        private static bool IsValidSlug(string slug)
        {
            // The pattern is anchored at both ends, so every character must match. The + rejects
            // an empty string. Leading, trailing or repeated hyphens are still allowed.
            return Regex.IsMatch(slug, "^[a-z0-9-]+$");
        }
    }
}
