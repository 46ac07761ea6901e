/*
 * Configures parts of the tenant context's model: query filters that hide soft-deleted rows and
 * scope rows to the tenant id held in _tenantId, decimal precision, delete behaviours for
 * relationships, and value comparers and converters. The filter helpers are generic, so the entity
 * type is fixed when they are called. ConfigureValueComparers reads the entity types already in
 * the model, so it only affects types that are registered before it runs.
 */
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// The filter reads the context field _tenantId rather than a captured value, so EF Core
    /// evaluates it against each context instance when the query runs. With no tenant set, HasValue
    /// is false and every row is hidden, including rows whose OrganizationId equals Guid.Empty.
    /// </summary>
    private void SetTenantFilter<TEntity>(ModelBuilder modelBuilder, IMutableEntityType entityType)
        where TEntity : BaseEntity, ITenantEntity
    {
        Expression<Func<TEntity, bool>> filter = e => 
            e.DeletedAt == null && 
            _tenantId.HasValue &&
            e.OrganizationId == _tenantId.GetValueOrDefault();
        
        modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
    }

    /// <summary>
    /// Rows with a null OrganizationId are shared and visible to every tenant, while rows with an
    /// organization are visible only to that tenant. Example: with _tenantId null, only the shared
    /// rows pass, because a set OrganizationId never equals null.
    /// </summary>
    private void SetModelerOverrideFilter<TEntity>(ModelBuilder modelBuilder)
        where TEntity : BaseEntity, IModelerOverrideEntity
    {
        Expression<Func<TEntity, bool>> filter = e => 
            e.DeletedAt == null && 
            (e.OrganizationId == null || e.OrganizationId == _tenantId);
        
        modelBuilder.Entity<TEntity>().HasQueryFilter(filter);
    }

    private void ConfigureMessagingTenantFilters(ModelBuilder modelBuilder)
    {
    }

    /// <summary>
    /// Precision is total digits and scale is digits after the point. For example, (18,2) allows 16
    /// whole digits and 2 decimals, (10,4) holds up to 999999.9999, (5,2) holds up to 999.99, and
    /// (5,4) holds a confidence such as 0.9375.
    /// </summary>
    private void ConfigureDecimalPrecision(ModelBuilder modelBuilder)
    {
        // Configure decimal fields with proper precision for SQL Server
        modelBuilder.Entity<Organization>()
            .Property(o => o.MembershipFee)
            .HasPrecision(18, 2);

        modelBuilder.Entity<ClubEvent>()
            .Property(ce => ce.Cost)
            .HasPrecision(18, 2);

        modelBuilder.Entity<PublicPageEvent>()
            .Property(ppe => ppe.Cost)
            .HasPrecision(18, 2);

        // Layout
        modelBuilder.Entity<Layout>()
            .Property(l => l.AverageSessionRating)
            .HasPrecision(5, 2);

        modelBuilder.Entity<Layout>()
            .Property(l => l.DefaultClockRatio)
            .HasPrecision(10, 4);

        // OperationsTimetable
        modelBuilder.Entity<OperationsTimetable>()
            .Property(ot => ot.ClockRatio)
            .HasPrecision(10, 4);

        // LayoutTrackSegment
        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.CenterX)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.CenterY)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.EndX)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.EndY)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.Radius)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.StartX)
            .HasPrecision(10, 4);

        modelBuilder.Entity<LayoutTrackSegment>()
            .Property(lts => lts.StartY)
            .HasPrecision(10, 4);

        // Photo
        modelBuilder.Entity<Photo>()
            .Property(p => p.AiConfidence)
            .HasPrecision(5, 4);

        // RollingStock
        modelBuilder.Entity<RollingStock>()
            .Property(rs => rs.PrototypeMatchConfidence)
            .HasPrecision(5, 2);

        // PublicPageAnalytic
        modelBuilder.Entity<PublicPageAnalytic>()
            .Property(ppa => ppa.BounceRate)
            .HasPrecision(18, 2);

        // LayoutIndustry
        modelBuilder.Entity<LayoutIndustry>()
            .Property(li => li.MaxCarLength)
            .HasPrecision(10, 2);

        modelBuilder.Entity<LayoutIndustry>()
            .Property(li => li.SpottingCapacity);

        // Train
        modelBuilder.Entity<Train>()
            .Property(t => t.Length)
            .HasPrecision(10, 2);

        modelBuilder.Entity<Train>()
            .Property(t => t.BrakeCompensation)
            .HasPrecision(10, 4);

        // RollingStock relationships
        modelBuilder.Entity<RollingStock>()
            .HasOne(rs => rs.CurrentTrain)
            .WithMany()
            .HasForeignKey(rs => rs.CurrentTrainId)
            .OnDelete(DeleteBehavior.SetNull);

        // DailyPuzzleAttempt
        modelBuilder.Entity<DailyPuzzleAttempt>()
            .Property(dpa => dpa.CompletionTimeSeconds)
            .HasPrecision(10, 2);

        // OperationsDaily
        modelBuilder.Entity<OperationsDaily>()
            .Property(od => od.AverageCompletionTime)
            .HasPrecision(10, 2);
    }

    /// <summary>
    /// With Restrict, EF Core does not delete dependents, and the database refuses to delete a
    /// principal row that dependents still reference. Dependents must be removed or re-pointed
    /// first.
    /// </summary>
    private void ConfigureRelationshipWarnings(ModelBuilder modelBuilder)
    {
        // Fix multiple cascade delete path warnings by configuring delete behaviors
        // These warnings indicate potential SQL Server cascade path conflicts

        modelBuilder.Entity<UserProfile>()
            .HasOne(up => up.User)
            .WithOne()
            .HasForeignKey<UserProfile>(up => up.UserId)
            .OnDelete(DeleteBehavior.Restrict);

        // UserFollow with ApplicationUser — restrict deletes to avoid SQL Server
        // "multiple cascade paths" errors.
        modelBuilder.Entity<UserFollow>()
            .HasOne(uf => uf.FollowerUser)
            .WithMany()
            .HasForeignKey(uf => uf.FollowerUserId)
            .OnDelete(DeleteBehavior.Restrict);

        // UserFollow references users through two foreign keys, and cascading on both would give
        // SQL Server two delete paths from the same table.
        modelBuilder.Entity<UserFollow>()
            .HasOne(uf => uf.FollowedUser)
            .WithMany()
            .HasForeignKey(uf => uf.FollowedUserId)
            .OnDelete(DeleteBehavior.Restrict);

        // UserProfile related collections (separate relationships from the config)
        // Use HasPrincipalKey to map FollowerUserId/FollowedUserId to the UserProfile.UserId unique alt key.
        modelBuilder.Entity<UserFollow>()
            .HasOne(uf => uf.FollowerProfile)
            .WithMany(up => up.Following)
            .HasForeignKey(uf => uf.FollowerUserId)
            .HasPrincipalKey(up => up.UserId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // UserBlock has the same pair of user references as UserFollow, so both keys are
        // restricted for the same reason.
        modelBuilder.Entity<UserBlock>()
            .HasOne(ub => ub.BlockerUser)
            .WithMany()
            .HasForeignKey(ub => ub.BlockerUserId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<UserBlock>()
            .HasOne(ub => ub.BlockedUser)
            .WithMany()
            .HasForeignKey(ub => ub.BlockedUserId)
            .OnDelete(DeleteBehavior.Restrict);

        // FollowedUserId is also the foreign key of the user relationship above. Here it points at
        // UserProfile.UserId as an alternate key, so the one column joins to both principals, and
        // the profile link is optional.
        modelBuilder.Entity<UserFollow>()
            .HasOne(uf => uf.FollowedProfile)
            .WithMany(up => up.Followers)
            .HasForeignKey(uf => uf.FollowedUserId)
            .HasPrincipalKey(up => up.UserId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // The loan link is optional, and deleting a loan that still has fees is refused instead of
        // cascading.
        modelBuilder.Entity<LoanFee>()
            .HasOne(lf => lf.Loan)
            .WithMany()
            .HasForeignKey(lf => lf.LoanId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<LoanPurchase>()
            .HasOne(lp => lp.Loan)
            .WithMany()
            .HasForeignKey(lp => lp.LoanId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<LoanWaitlist>()
            .HasOne(lw => lw.Organization)
            .WithMany()
            .HasForeignKey(lw => lw.OrganizationId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<LoanWaitlist>()
            .HasOne(lw => lw.RollingStock)
            .WithMany()
            .HasForeignKey(lw => lw.RollingStockId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // A template and its versions reference each other, through ActiveVersionId one way and
        // PromptTemplateId the other way, which forms a cycle. Restricting both sides means a
        // version that is still active cannot be deleted, and a template cannot be deleted while
        // it has versions.
        modelBuilder.Entity<PromptTemplate>()
            .HasOne(pt => pt.ActiveVersion)
            .WithMany()
            .HasForeignKey(pt => pt.ActiveVersionId)
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<PromptTemplate>()
            .HasMany(pt => pt.Versions)
            .WithOne(pv => pv.PromptTemplate)
            .HasForeignKey(pv => pv.PromptTemplateId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    /// <summary>
    /// Runs in two steps: an explicit comparer for Kit.Tags, then JSON conversion added by
    /// reflection for dictionary and value-record properties.
    /// </summary>
    private void ConfigureValueComparers(ModelBuilder modelBuilder)
    {
        // Equality depends on order, so ["a","b"] against ["b","a"] counts as a change. The hash
        // folds each tag's hash into a seed of 0. The snapshot copies the list, so adding to the
        // list in place is detected on save.
        modelBuilder.Entity<Kit>()
            .Property(k => k.Tags)
            .Metadata.SetValueComparer(new ValueComparer<List<string>>(
                (c1, c2) => c1!.SequenceEqual(c2!),
                c => c!.Aggregate(0, (a, v) => HashCode.Combine(a, v.GetHashCode())),
                c => c!.ToList()
            ));

        // Free-form dictionaries (metadata, preferences, extended attributes) and keyless value
        // records (PhotoMetadata, OrganizationSettings) are stored as JSON text, as
        // RollingStockConfiguration stores CustomFields; a property given a converter is kept.
        var valueTypes = modelBuilder.Model.GetEntityTypes()
            .Where(t => t.FindPrimaryKey() is null && !t.IsOwned() && !t.HasSharedClrType && !typeof(BaseEntity).IsAssignableFrom(t.ClrType))
            .Select(t => t.ClrType)
            .ToHashSet();
        // Only keyed, non-owned, non-shared entity types are scanned. The type list is copied
        // first because configuring properties can change the model while it is being enumerated.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => !t.HasSharedClrType && !t.IsOwned() && t.FindPrimaryKey() is not null).ToList())
        {
            // Properties are matched by reflection. A writable property qualifies if its type is
            // one of the value records or any closed Dictionary<,>, such as
            // Dictionary<string,string>. Interface types such as IDictionary do not qualify.
            foreach (var property in entityType.ClrType.GetProperties().Where(p => p.CanWrite
                && (valueTypes.Contains(p.PropertyType) || p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(Dictionary<,>))))
            {
                // A property that also exists on the EF base type is left to the base type's own
                // pass. A property that already has a converter keeps it, so explicit
                // configuration wins and nothing is configured twice.
                if (entityType.BaseType?.ClrType.GetProperties().Any(p => p.Name == property.Name) == true
                    || entityType.FindProperty(property.Name)?.GetValueConverter() is not null)
                    continue;

                // The property type is only known at runtime, so the generic converter and
                // comparer are closed with MakeGenericType and created with Activator. They are
                // then cast to the non-generic base types that this HasConversion overload
                // accepts.
                modelBuilder.Entity(entityType.ClrType).Property(property.PropertyType, property.Name).HasConversion(
                    (ValueConverter)Activator.CreateInstance(typeof(NorraTia.Infrastructure.Json.CustomFieldsJson.JsonTextConverter<>).MakeGenericType(property.PropertyType))!,
                    (ValueComparer)Activator.CreateInstance(typeof(NorraTia.Infrastructure.Json.CustomFieldsJson.JsonTextComparer<>).MakeGenericType(property.PropertyType))!);
            }
        }
    }
}
