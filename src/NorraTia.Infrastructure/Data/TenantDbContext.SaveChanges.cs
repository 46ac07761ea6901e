/*
 * Configures how marketplace, photo, loan-policy, membership, moderation, report, subscription and
 * email-campaign entities relate to users and organizations, and runs a save pipeline around
 * Entity Framework Core. Both synchronous SaveChanges overloads feed into the async overload,
 * which converts DateTime values to UTC, stamps audit fields, fills in the tenant's OrganizationId
 * on new rows, takes the pending domain events off the entities, writes to the database and only
 * then publishes those events. A nesting counter in _systemContentScopeDepth is raised by
 * BeginSystemContentScope and lowered when the returned SystemContentScope is disposed. While that
 * counter is above zero, new rows are not stamped with the tenant. The transaction helpers skip
 * transactions and retries when the InMemory provider is in use.
 */
using System.Reflection;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Economy;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Entities.RailCommand.Engineering;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// Every foreign key to ApplicationUser here uses Restrict, so deleting a user who is still
    /// referenced as seller, buyer, offeror, uploader, member or reviewer fails instead of
    /// cascading. WithMany() with no argument leaves the user side without a collection, except for
    /// Memberships.
    /// </summary>
    private void ConfigureUserOrganizationRelationships(ModelBuilder modelBuilder)
    {
        // MarketplaceListing -> Seller (ApplicationUser) & Buyer
        modelBuilder.Entity<MarketplaceListing>()
            .HasOne<ApplicationUser>(ml => ml.Seller)
            .WithMany()
            .HasForeignKey(ml => ml.SellerId)
            .OnDelete(DeleteBehavior.Restrict);

        // A listing references ApplicationUser twice. Each navigation is paired with its own key
        // here, so Seller and Buyer stay separate relationships.
        modelBuilder.Entity<MarketplaceListing>()
            .HasOne<ApplicationUser>(ml => ml.Buyer)
            .WithMany()
            .HasForeignKey(ml => ml.BuyerId)
            .OnDelete(DeleteBehavior.Restrict);

        // MarketplaceOffer -> Offeror & Buyer (ApplicationUser)
        modelBuilder.Entity<MarketplaceOffer>()
            .HasOne<ApplicationUser>(mo => mo.Offeror)
            .WithMany()
            .HasForeignKey(mo => mo.OfferorId)
            .OnDelete(DeleteBehavior.Restrict);

        modelBuilder.Entity<MarketplaceOffer>()
            .HasOne<ApplicationUser>(mo => mo.Buyer)
            .WithMany()
            .HasForeignKey(mo => mo.BuyerId)
            .OnDelete(DeleteBehavior.Restrict);

        // MarketplacePurchase -> Buyer (ApplicationUser)
        modelBuilder.Entity<MarketplacePurchase>()
            .HasOne<ApplicationUser>(mp => mp.Buyer)
            .WithMany()
            .HasForeignKey(mp => mp.BuyerId)
            .OnDelete(DeleteBehavior.Restrict);

        // MarketplaceNotification -> User (ApplicationUser)
        modelBuilder.Entity<MarketplaceNotification>()
            .HasOne<ApplicationUser>(mn => mn.User)
            .WithMany()
            .HasForeignKey(mn => mn.UserId)
            .OnDelete(DeleteBehavior.Restrict);

        // Photo -> UploadedBy (ApplicationUser)
        modelBuilder.Entity<Photo>()
            .HasOne<ApplicationUser>(p => p.UploadedBy)
            .WithMany()
            .HasForeignKey(p => p.UploadedById)
            .OnDelete(DeleteBehavior.Restrict);

        // ── Loan Policy ──────────────────────────────────────
        modelBuilder.Entity<LoanPolicy>()
            .HasOne<Organization>(lp => lp.Organization)
            .WithMany()
            .HasForeignKey(lp => lp.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The unique index allows at most one LoanPolicy per organization, so a second insert for
        // the same OrganizationId is rejected by the database.
        modelBuilder.Entity<LoanPolicy>()
            .HasIndex(lp => lp.OrganizationId)
            .IsUnique();

        // ── Organization Membership ──────────────────────────
        modelBuilder.Entity<OrganizationMembership>(entity =>
        {
            // This is the only user relationship in this method with an inverse collection
            // (Memberships), so loading a user's memberships follows this key.
            entity.HasOne<ApplicationUser>(om => om.User)
                .WithMany(u => u.Memberships)
                .HasForeignKey(om => om.UserId)
                .OnDelete(DeleteBehavior.Restrict);

            // InvitedBy is a second reference to a user, kept separate from User and given no
            // inverse collection.
            entity.HasOne<ApplicationUser>(om => om.InvitedBy)
                .WithMany()
                .HasForeignKey(om => om.InvitedById)
                .OnDelete(DeleteBehavior.Restrict);

            // Role is written as its string form rather than a number, in a column capped at 450
            // characters, so stored rows must keep matching what the converter produces.
            entity.Property(om => om.Role)
                .HasConversion<string>()
                .HasMaxLength(450);
        });

        // ── Auto-Moderation Settings ─────────────────────────
        modelBuilder.Entity<AutoModerationSettings>(entity =>
        {
            // Both mode values are stored as text capped at 50 characters.
            entity.Property(e => e.LinkBlockingMode).HasConversion<string>().HasMaxLength(50);
            entity.Property(e => e.ProfanityFilterMode).HasConversion<string>().HasMaxLength(50);
        });

        // ── Content Reports ──────────────────────────────────
        modelBuilder.Entity<ContentReport>(entity =>
        {
            // Restrict so deleting a reviewer can't cascade-delete decided reports.
            entity.HasOne<ApplicationUser>(e => e.Reviewer)
                .WithMany()
                .HasForeignKey(e => e.ReviewedBy)
                .OnDelete(DeleteBehavior.Restrict);

            // All six report fields are stored as text. Priority gets a narrower column of 20
            // characters and the rest get 50, so a longer text form would not fit its column.
            entity.Property(e => e.Status).HasConversion<string>().HasMaxLength(50);
            entity.Property(e => e.Priority).HasConversion<string>().HasMaxLength(20);
            entity.Property(e => e.Reason).HasConversion<string>().HasMaxLength(50);
            entity.Property(e => e.ContentType).HasConversion<string>().HasMaxLength(50);
            entity.Property(e => e.ActionTaken).HasConversion<string>().HasMaxLength(50);
            entity.Property(e => e.AppealStatus).HasConversion<string>().HasMaxLength(50);
        });

        // An organization holds many subscriptions and points at the active one by its own key.
        modelBuilder.Entity<Organization>()
            .HasMany(o => o.Subscriptions)
            .WithOne(s => s.Organization)
            .HasForeignKey(s => s.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict);

        // The key is named by a string, which EF Core accepts whether or not Organization declares
        // that property. IsRequired(false) lets an organization exist with no active subscription.
        // WithMany() keeps this pointer distinct from the Subscriptions collection above.
        modelBuilder.Entity<Organization>()
            .HasOne(o => o.ActiveSubscription)
            .WithMany()
            .HasForeignKey("ActiveSubscriptionId")
            .IsRequired(false)
            .OnDelete(DeleteBehavior.Restrict);

        // A campaign holds its A/B variants and points at the winning one by AbTestWinnerVariantId.
        modelBuilder.Entity<EmailCampaign>()
            .HasMany(c => c.Variants)
            .WithOne(v => v.Campaign)
            .HasForeignKey(v => v.CampaignId)
            .OnDelete(DeleteBehavior.Restrict);

        // The campaign and its variants reference each other in both directions. Both sides use
        // Restrict, so neither deletion cascades into the other.
        modelBuilder.Entity<EmailCampaign>()
            .HasOne(c => c.WinnerVariant)
            .WithMany()
            .HasForeignKey(c => c.AbTestWinnerVariantId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    /// <summary>
    /// The synchronous overloads block on the async pipeline, so synchronous callers get the same
    /// UTC conversion, auditing, tenant stamping and event publishing. GetAwaiter().GetResult()
    /// rethrows the original exception rather than an AggregateException.
    /// </summary>
    public override int SaveChanges()
    {
        return SaveChangesAsync(acceptAllChangesOnSuccess: true, CancellationToken.None).GetAwaiter().GetResult();
    }

    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        return SaveChangesAsync(acceptAllChangesOnSuccess, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// This accepts all changes on success, as the base overload does, and reuses the same
    /// pipeline.
    /// </summary>
    public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return await SaveChangesAsync(acceptAllChangesOnSuccess: true, cancellationToken);
    }

    /// <summary>
    /// The order matters. UTC conversion, audit fields and tenant ids must be written before
    /// base.SaveChangesAsync so they are persisted. Events are taken off the entities before the
    /// write and published after it returns, so handlers only see events from saves that succeeded.
    /// If publishing throws, the rows are already written and the caller gets the exception instead
    /// of the count.
    /// </summary>
    public override async Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
    {
        NormalizeDateTimes();
        UpdateAuditFields();
        EnsureTenantId();

        var domainEvents = CollectDomainEvents();

        // This is the number of state entries written, and it is returned after publishing.
        var result = await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);

        await DispatchDomainEventsAsync(domainEvents, cancellationToken);

        return result;
    }

    private void UpdateAuditFields()
    {
        // Only entities deriving from BaseEntity are audited. Deleted and Unchanged entries fall
        // through the switch untouched. A single utcNow is shared, so every row in one save gets
        // the same timestamp.
        var entries = ChangeTracker.Entries<BaseEntity>();
        var utcNow = DateTime.UtcNow;

        foreach (var entry in entries)
        {
            switch (entry.State)
            {
                // UpdatedAt is always overwritten on modification. UpdatedBy is overwritten only
                // when a user id is known, and otherwise keeps its previous value.
                case EntityState.Modified:
                    entry.Entity.UpdatedAt = utcNow;
                    if (_userId.HasValue)
                    {
                        entry.Entity.UpdatedBy = _userId.Value.ToString();
                    }

                    // Record who deleted when DeletedAt is set or changed
                    var deletedAtProp = entry.Property("DeletedAt");
                    if (deletedAtProp is not null)
                    {
                        // The "as DateTime?" casts give null when the property holds no DateTime.
                        var originalDeletedAt = deletedAtProp.OriginalValue as DateTime?;
                        var currentDeletedAt = deletedAtProp.CurrentValue as DateTime?;
                        // DeletedBy is stamped only when DeletedAt is newly set or moved to
                        // another time. For example, original null and current set gives a stamp,
                        // while current null, as on a restore, leaves DeletedBy as it was.
                        if (_userId.HasValue && currentDeletedAt is not null && originalDeletedAt != currentDeletedAt)
                        {
                            entry.Entity.DeletedBy = _userId.Value.ToString();
                        }
                    }
                    break;

                case EntityState.Added:
                    // default(DateTime) means the caller supplied no creation time. A value set in
                    // advance, for example on imported rows, is kept.
                    if (entry.Entity.CreatedAt == default)
                    {
                        entry.Entity.CreatedAt = utcNow;
                    }
                    // A new row gets an UpdatedAt equal to its stamping time unless one was
                    // already set.
                    if (entry.Entity.UpdatedAt is null)
                    {
                        entry.Entity.UpdatedAt = utcNow;
                    }
                    // A CreatedBy that is empty or whitespace counts as unset. A non-blank value
                    // set by the caller is kept.
                    if (_userId.HasValue && string.IsNullOrWhiteSpace(entry.Entity.CreatedBy))
                    {
                        entry.Entity.CreatedBy = _userId.Value.ToString();
                    }
                    break;
            }
        }
    }

    private static DateTime ToUtc(DateTime value)
    {
        // A Utc value is returned as is. An Unspecified value is relabelled as UTC without
        // shifting its clock time, so 10:00 stays 10:00. A Local value is converted through the
        // machine's time zone, so 10:00 local at UTC+2 becomes 08:00 UTC.
        return value.Kind switch
        {
            DateTimeKind.Utc => value,
            DateTimeKind.Unspecified => DateTime.SpecifyKind(value, DateTimeKind.Utc),
            _ => value.ToUniversalTime()
        };
    }

    private void NormalizeDateTimes()
    {
        // Persist every DateTime as Kind=Utc; Unspecified values are taken as UTC.
        foreach (var entry in ChangeTracker.Entries())
        {
            // This walks every tracked entry in any state, not only BaseEntity ones, and every
            // property on it.
            foreach (var prop in entry.Properties)
            {
                var clrType = prop.Metadata.ClrType;
                // Matching on the declared CLR type limits this to DateTime and DateTime?
                // properties. A null DateTime? fails the pattern and stays null.
                if (clrType == typeof(DateTime) && prop.CurrentValue is DateTime dt)
                {
                    prop.CurrentValue = ToUtc(dt);
                }
                else if (clrType == typeof(DateTime?) && prop.CurrentValue is DateTime ndt)
                {
                    prop.CurrentValue = ToUtc(ndt);
                }
            }
        }
    }

    private IReadOnlyCollection<IDomainEvent> CollectDomainEvents()
    {
        // The ToList calls take the entries and the events out of lazy evaluation. Without the
        // second one, SelectMany would run after ClearDomainEvents and could return nothing.
        var entriesWithEvents = ChangeTracker
            .Entries<BaseEntity>()
            .Where(entry => entry.Entity.DomainEvents.Any())
            .ToList();

        var domainEvents = entriesWithEvents
            .SelectMany(entry => entry.Entity.DomainEvents)
            .ToList();

        // Clearing the events means a later save on the same context does not publish them a
        // second time.
        foreach (var entry in entriesWithEvents)
        {
            entry.Entity.ClearDomainEvents();
        }

        return domainEvents;
    }

    private Task DispatchDomainEventsAsync(
        IReadOnlyCollection<IDomainEvent> domainEvents,
        CancellationToken cancellationToken)
    {
        // When no events were raised, the event service is not called.
        if (domainEvents.Count == 0)
        {
            return Task.CompletedTask;
        }

        return _domainEventService.PublishAsync(domainEvents, cancellationToken);
    }

    /// <summary>
    /// Begins a database transaction. Returns a no-op transaction for InMemory databases.
    /// </summary>
    public Task<IDbContextTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // InMemory database doesn't support transactions
        if (Database.ProviderName == "Microsoft.EntityFrameworkCore.InMemory")
        {
            return Task.FromResult<IDbContextTransaction>(new NullDbContextTransaction());
        }

        // Every other provider gets a real transaction. The InMemory case returns a placeholder,
        // so callers can commit or dispose the result without branching.
        return Database.BeginTransactionAsync(cancellationToken);
    }

    /// <summary>
    /// Executes an action within a transaction using the database's execution strategy,
    /// so transient failures are retried.
    /// For InMemory databases, executes the action directly without transaction or retry.
    /// </summary>
    public async Task ExecuteInTransactionAsync(
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken = default)
    {
        // InMemory database doesn't support execution strategies or transactions
        if (Database.ProviderName == "Microsoft.EntityFrameworkCore.InMemory")
        {
            await action(cancellationToken);
            return;
        }

        // A retrying execution strategy requires the transaction to be started inside
        // ExecuteAsync. Beginning, running the action and committing all happen in one delegate so
        // a retry replays the whole unit. The action may therefore run more than once and must
        // tolerate that.
        var strategy = Database.CreateExecutionStrategy();

        await strategy.ExecuteAsync(async ct =>
        {
            // await using disposes the transaction. If the action throws before CommitAsync,
            // disposing an uncommitted EF Core transaction rolls it back.
            await using var transaction = await Database.BeginTransactionAsync(ct);

            await action(ct);
            await transaction.CommitAsync(ct);
        }, cancellationToken);
    }

    /// <summary>
    /// Without a tenant id there is nothing to stamp, so all rows pass through unchanged.
    /// </summary>
    private void EnsureTenantId()
    {
        if (!_tenantId.HasValue)
        {
            return;
        }

        // Inside a system-content scope, added rows are not stamped
        // with the ambient tenant.
        if (_systemContentScopeDepth.Value > 0)
        {
            return;
        }

        // Only Added rows implementing ITenantEntity are stamped, and only when OrganizationId is
        // Guid.Empty. An id set explicitly is kept, and modified rows are never restamped.
        foreach (var entry in ChangeTracker.Entries<ITenantEntity>()
            .Where(e => e.State == EntityState.Added))
        {
            if (entry.Entity.OrganizationId == Guid.Empty)
            {
                entry.Entity.OrganizationId = _tenantId.Value;
            }
        }
    }

    /// <summary>
    /// Opens an elevated platform-content scope (see <see cref="_systemContentScopeDepth"/>).
    /// Dispose via <c>using</c> so the scope always unwinds even on throw.
    /// </summary>
    public IDisposable BeginSystemContentScope()
    {
        // The depth is raised before the scope is returned, so nested scopes stack. After two
        // calls the depth is 2, and one dispose still leaves stamping off.
        _systemContentScopeDepth.Value++;
        return new SystemContentScope(this);
    }

    /// <summary>
    /// Clears all tracked entities from the change tracker.
    /// Useful for background jobs that need a clean context for each tenant.
    /// </summary>
    public void ClearChangeTracker()
    {
        // Clear detaches every entity in any state. DiscardPendingChanges instead reverts edits
        // and keeps the unchanged entities tracked.
        ChangeTracker.Clear();
    }

    public void DiscardPendingChanges()
    {
        // ToList takes a snapshot because detaching entries changes the tracker during the loop.
        // Unchanged entries are left alone. The database and any domain events on the entities are
        // not touched.
        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            switch (entry.State)
            {
                case EntityState.Added:
                    entry.State = EntityState.Detached;
                    break;
                case EntityState.Modified:
                case EntityState.Deleted:
                    // Original values are copied back before the state is set to Unchanged.
                    // Setting Unchanged alone would keep the edited values in memory while
                    // treating them as saved.
                    entry.CurrentValues.SetValues(entry.OriginalValues);
                    entry.State = EntityState.Unchanged;
                    break;
            }
        }
    }

    /// <summary>Economy map: Flows × Modes definitions (migration 20260424020000).</summary>
    public DbSet<ModeDefinition> ModeDefinitions { get; set; } = null!;

    /// <summary>Commodity adapter nodes — stations, towns, industries (migration 20260424020000).</summary>
    public DbSet<EconomyNode> EconomyNodes { get; set; } = null!;

    /// <summary>Commodity adapter track edges per railroad (migration 20260424020000).</summary>
    public DbSet<EconomyEdge> EconomyEdges { get; set; } = null!;

    /// <summary>Off-track mode break-bulk transitions (migration 20260424020000).</summary>
    public DbSet<TransferArc> TransferArcs { get; set; } = null!;

    /// <summary>Per-node mode acceptance — matrix SSoT control plane (migration 20260424020000).</summary>
    public DbSet<NodeCapability> NodeCapabilities { get; set; } = null!;

    /// <summary>Corporations (fictional shippers) (migration 20260427000004).</summary>
    public DbSet<Corporation> Corporations { get; set; } = null!;

    /// <summary>Economy-scoped Industries (TS2-owned, engine reads/writes) (migration 20260427000005).</summary>
    public DbSet<EconomyIndustry> EconomyIndustries { get; set; } = null!;

    /// <summary>Industry commodity selection per matrix mode (migration 20260427000006).</summary>
    public DbSet<IndustryCapability> IndustryCapabilities { get; set; } = null!;

    /// <summary>Industry seasonality monthly weights (migration 20260427000007).</summary>
    public DbSet<IndustrySeasonalProfile> IndustrySeasonalProfiles { get; set; } = null!;

    /// <summary>Re-scoped Population Centers (migration 20260427001202).</summary>
    public DbSet<PopulationCenter> PopulationCenters { get; set; } = null!;

    /// <summary>Re-scoped ShipmentLeg (migration 20260427001202).</summary>
    public DbSet<ShipmentLeg> ShipmentLegs { get; set; } = null!;

    /// <summary>Re-scoped PassengerTrip (migration 20260427001202).</summary>
    public DbSet<PassengerTrip> PassengerTrips { get; set; } = null!;

    /// <summary>Re-scoped PassengerLeg (migration 20260427001202).</summary>
    public DbSet<PassengerLeg> PassengerLegs { get; set; } = null!;

    /// <summary>Re-scoped AggregateFlow (migration 20260427001202).</summary>
    public DbSet<AggregateFlow> AggregateFlows { get; set; } = null!;

    /// <summary>Carrier Economy substrate — migration 20260427002000.</summary>
    public DbSet<Carrier> Carriers { get; set; } = null!;
    public DbSet<CarrierCorridor> CarrierCorridors { get; set; } = null!;
    public DbSet<CarrierRateCard> CarrierRateCards { get; set; } = null!;
    public DbSet<CarrierServiceQuality> CarrierServiceQualities { get; set; } = null!;
    public DbSet<CarrierAssetPool> CarrierAssetPools { get; set; } = null!;

    /// <summary>Polymorphic identity row — every Carrier / Player / Railroad gets one. Migration 20260428100000.</summary>
    public DbSet<CarrierIdentity> CarrierIdentities { get; set; } = null!;

    /// <summary>Settlement-tariff cache row — surcharge owed to the corridor's settlement provider per shipment leg. Migration 20260428110000.</summary>
    public DbSet<SettlementTariff> SettlementTariffs { get; set; } = null!;

    /// <summary>Per-panel retention + prune-pass tracking. (Migration 20260427003000.)</summary>
    public DbSet<SystemRetentionPolicy> SystemRetentionPolicies { get; set; } = null!;

    /// <summary>N&lt;-&gt;TS2 handshake — per-panel readiness state. (Migration 20260427005200.)</summary>
    public DbSet<DataSourceRegistration> DataSourceRegistrations { get; set; } = null!;

    /// <summary>TS2 engineering anchor on a diagram segment.</summary>
    public DbSet<LayoutIndustryAnchor> LayoutIndustryAnchors { get; set; } = null!;

    /// <summary>TS2 station deep-page panel set.</summary>
    public DbSet<LayoutStationAnchor> LayoutStationAnchors { get; set; } = null!;

    /// <summary>Interchange — cross-carrier freight-handoff record.</summary>
    public DbSet<CarrierInterchange> CarrierInterchanges { get; set; } = null!;

    /// <summary>Interchange — buyer-initiated handoff request.</summary>
    public DbSet<CarrierInterchangeRequest> CarrierInterchangeRequests { get; set; } = null!;

    /// <summary>Interchange — dispute lifecycle.</summary>
    public DbSet<SettlementDispute> SettlementDisputes { get; set; } = null!;

    // ── Engineering ───────────────────────────────
    public DbSet<SlowOrderLog> SlowOrderLogs { get; set; } = null!;
    public DbSet<WorkWindow> WorkWindows { get; set; } = null!;
    public DbSet<CapitalProgram> CapitalPrograms { get; set; } = null!;
    public DbSet<CapitalProgramMilestone> CapitalProgramMilestones { get; set; } = null!;
    public DbSet<TrackConditionSegment> TrackConditionSegments { get; set; } = null!;
    public DbSet<MowAssetInventory> MowAssetInventories { get; set; } = null!;
    public DbSet<EngineeringThresholdByEra> EngineeringThresholdsByEra { get; set; } = null!;

    // ── TrainMaster Incidents ──────────────────────────────────────
    public DbSet<TrainmasterIncident> TrainmasterIncidents { get; set; } = null!;
    public DbSet<IncidentThreshold> IncidentThresholds { get; set; } = null!;

    /// <summary>
    /// Each method is looked up once, by name, among the private instance methods of
    /// TenantDbContext. If a name no longer matches, the field holds null and the failure appears
    /// only where the field is used.
    /// </summary>
    private static readonly MethodInfo SetTenantFilterMethod =
        typeof(TenantDbContext).GetMethod("SetTenantFilter", BindingFlags.Instance | BindingFlags.NonPublic)!;

    private static readonly MethodInfo SetModelerOverrideFilterMethod =
        typeof(TenantDbContext).GetMethod("SetModelerOverrideFilter", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>
    /// Disposing lowers the owner's depth by one. _owner is nulled on the first Dispose, so a
    /// second Dispose does nothing.
    /// </summary>
    private sealed class SystemContentScope : IDisposable
    {
        private TenantDbContext? _owner;

        public SystemContentScope(TenantDbContext owner) => _owner = owner;

        public void Dispose()
        {
            var owner = _owner;
            if (owner is null)
            {
                return;
            }

            _owner = null;
            // The depth > 0 check keeps the counter from going below zero when scopes are disposed
            // out of balance.
            var depth = owner._systemContentScopeDepth.Value;
            if (depth > 0)
            {
                owner._systemContentScopeDepth.Value = depth - 1;
            }
        }
    }
}
