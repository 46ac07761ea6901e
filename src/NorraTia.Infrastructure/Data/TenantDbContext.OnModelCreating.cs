/*
 * Builds the Entity Framework Core model for the tenant context. It starts from the Identity
 * schema, applies every IEntityTypeConfiguration class in this assembly and the partial class's
 * helper passes, then adds model-wide rules before the per-entity tables, indexes and
 * relationships. The model-wide rules run in a fixed order: soft-delete filters for BaseEntity
 * types, the modeler-override and tenant filters through reflected generic methods, a pass that
 * turns remaining non-ownership Cascade foreign keys into Restrict, and finally a pass that marks
 * BaseEntity Ids as never generated. Later fluent calls on the same entity replace earlier
 * settings for the same aspect, so the order of these blocks decides which configuration wins. EF
 * builds the model when the context first needs it, so an invalid setup throws then rather than at
 * a query.
 */
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Entities.Research;
using NorraTia.Domain.Entities.Prototype;
using NorraTia.Domain.Entities.Model;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Identity;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, Microsoft.AspNetCore.Identity.IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Builds the Identity tables and keys first; everything after this adjusts that schema, so
        // moving the call later would let the base configuration overwrite customizations made
        // here.
        base.OnModelCreating(modelBuilder);

        // Sets the user table name before the assembly configurations run, so a configuration
        // class for ApplicationUser that sets its own table name would take precedence over this
        // one.
        modelBuilder.Entity<ApplicationUser>(b =>
        {
            b.ToTable("AspNetUsers");
        });

        // Applies every IEntityTypeConfiguration implementation found by reflection in this
        // assembly. Where one of those classes and an inline block below configure the same aspect
        // of an entity, the inline call runs later in this method and is the one that stands.
        modelBuilder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());

        // These helper passes run after the assembly configurations and before the filter and
        // delete-behavior passes, so they see the model those configurations produced.
        ConfigureDecimalPrecision(modelBuilder);
        ConfigureRelationshipWarnings(modelBuilder);
        ConfigureValueComparers(modelBuilder);
        modelBuilder.Entity<PageAnalytics>(b =>
        {
            b.ToTable("PageAnalytics");
            b.HasIndex(p => p.PagePath);
        });

        ConfigureUserOrganizationRelationships(modelBuilder);

        // ContentCalendar ↔ SocialPost bidirectional link. Both directions are
        // configured explicitly; deleting either side nulls the other side's FK.
        modelBuilder.Entity<DppSocialPost>()
            .HasOne(sp => sp.ContentCalendar)
            .WithOne()
            .HasForeignKey<DppSocialPost>(sp => sp.ContentCalendarId)
            .OnDelete(DeleteBehavior.SetNull);

        // These are two independent foreign keys, not one link seen from both ends.
        // SocialPost.ContentCalendarId is one-to-one, so EF gives it a unique index, while
        // ContentCalendar.SocialPostId is many-to-one, so several calendars may point at the same
        // post. Nothing here keeps the two values in agreement. SetNull needs both key properties
        // to be nullable, and since neither is Cascade, the Restrict pass below leaves both alone.
        modelBuilder.Entity<DppContentCalendar>()
            .HasOne(cc => cc.SocialPost)
            .WithMany()
            .HasForeignKey(cc => cc.SocialPostId)
            .OnDelete(DeleteBehavior.SetNull);

        // Global query filters — soft-delete and tenant isolation.
        //
        // For every BaseEntity we add `DeletedAt == null` so soft-deleted rows
        // are hidden from every read path without callers having to remember.
        // ITenantEntity types additionally get a tenant filter and must derive
        // from BaseEntity so both filters always apply together.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Default every BaseEntity.PublicId to a max length of 26 unless a
            // length has already been configured for it.
            if (typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
            {
                // Only types assignable to BaseEntity reach this point; FindProperty returns null
                // when the type has no mapped PublicId, and then nothing is set.
                var publicIdProp = entityType.FindProperty("PublicId");
                // GetMaxLength is null only when nothing earlier gave the property a length, so a
                // length from an attribute or configuration class is kept. For example,
                // HasMaxLength(40) in a configuration survives, while an unconfigured PublicId
                // becomes 26.
                if (publicIdProp is not null && publicIdProp.GetMaxLength() is null)
                {
                    publicIdProp.SetMaxLength(26);
                }

                // The CLR type is only known at runtime, so the lambda e => e.DeletedAt == null is
                // built with expression trees. Expression.Property throws if the type has no
                // DeletedAt property.
                var param = Expression.Parameter(entityType.ClrType, "e");
                var prop = Expression.Property(param, "DeletedAt");
                var filter = Expression.Lambda(
                    Expression.Equal(prop, Expression.Constant(null)),
                    param);
                // HasQueryFilter keeps one unnamed filter per entity type, and a later call for
                // the same type replaces it. Any filter set below for the same type must therefore
                // carry the DeletedAt check itself, or soft-deleted rows reappear in queries.
                // Callers can bypass every filter with IgnoreQueryFilters.
                modelBuilder.Entity(entityType.ClrType).HasQueryFilter(filter);
            }
        }

        // Modeler-override filter — applied before the tenant filter.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            // Three separate loops rather than one, so for any entity type the soft-delete filter
            // is set first, then the override filter, then the tenant filter.
            if (typeof(IModelerOverrideEntity).IsAssignableFrom(entityType.ClrType))
            {
                // MakeGenericMethod closes the stored generic method over the entity's CLR type so
                // it can work with the typed builder. Any exception the method throws reaches the
                // caller wrapped in TargetInvocationException.
                SetModelerOverrideFilterMethod
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(this, new object[] { modelBuilder });
            }
        }

        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            if (typeof(ITenantEntity).IsAssignableFrom(entityType.ClrType))
            {
                // The check runs while the model is built, so a wrongly declared entity stops the
                // context on first use instead of being queried with an incomplete filter.
                if (!typeof(BaseEntity).IsAssignableFrom(entityType.ClrType))
                {
                    throw new InvalidOperationException(
                        $"Entity '{entityType.ClrType.FullName}' implements ITenantEntity but does not inherit BaseEntity. " +
                        "Every ITenantEntity must derive from BaseEntity so the tenant query filter can also enforce soft-delete (DeletedAt == null). " +
                        "Add the BaseEntity base class to the entity.");
                }

                // Unlike the override call, this one also receives the IMutableEntityType. It runs
                // only after the whole override loop has finished.
                SetTenantFilterMethod
                    .MakeGenericMethod(entityType.ClrType)
                    .Invoke(this, new object[] { modelBuilder, entityType });
            }
        }

        // Runs after the generic tenant pass, so the model it receives already holds every filter
        // the loops above set.
        ConfigureMessagingTenantFilters(modelBuilder);

        // Safety net: every non-ownership foreign key still set to Cascade at
        // this point is downgraded to Restrict. The entity configurations below
        // opt back into Cascade explicitly where needed.
        foreach (var fk in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
        {
            // Ownership links are skipped because an owned entity cannot exist without its owner.
            // Only foreign keys already in the model at this point are visited, so relationships
            // configured below keep the delete behavior they are given, for example ForumReply's
            // Cascade to its thread. With Restrict, deleting a principal that still has dependents
            // fails in the database instead of removing them.
            if (!fk.IsOwnership && fk.DeleteBehavior == DeleteBehavior.Cascade)
            {
                fk.DeleteBehavior = DeleteBehavior.Restrict;
            }
        }

        // Domain entity configurations
        modelBuilder.Entity<VisionPricingConfig>(entity =>
        {
            entity.ToTable("VisionPricingConfigs");
            // Non-unique composite index, so several rows may share a model name and version;
            // lookups by ModelName alone can still use it as the leading column.
            entity.HasIndex(e => new { e.ModelName, e.ModelVersion });
        });

        modelBuilder.Entity<Event>(entity =>
        {
            entity.ToTable("Events");
            // Unique index with no filter on DeletedAt, so a soft-deleted event still holds its
            // slug and a new event cannot reuse it.
            entity.HasIndex(e => e.Slug).IsUnique();
            // The leading OrganizationId serves per-tenant listings; a query on tenant and status
            // that is ordered by StartDate can be read in index order.
            entity.HasIndex(e => new { e.OrganizationId, e.Status, e.StartDate });
            // Deleting the archived scan session clears the event's reference instead of blocking
            // the delete or removing the event.
            entity.HasOne(e => e.ArchivedScanSession)
                .WithMany()
                .HasForeignKey(e => e.ArchivedScanSessionId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<CommunityProductCatalog>(entity =>
        {
            entity.ToTable("CommunityProductCatalog");
            // Five single-column indexes rather than one composite, so a search on any one of
            // these columns alone can use an index.
            entity.HasIndex(c => c.Manufacturer);
            entity.HasIndex(c => c.Type);
            entity.HasIndex(c => c.IsVerified);
            entity.HasIndex(c => c.UpcBarcode);
            entity.HasIndex(c => c.Sku);
        });

        // Forum configuration
        modelBuilder.Entity<ForumCategory>(entity =>
        {
            entity.ToTable("ForumCategories");
            // Slugs are unique across all categories, counting rows hidden by query filters, since
            // a database index ignores those filters.
            entity.HasIndex(c => c.Slug).IsUnique();
            entity.HasIndex(c => c.DisplayOrder);
        });

        modelBuilder.Entity<ForumThread>(entity =>
        {
            entity.ToTable("ForumThreads");
            entity.HasIndex(t => t.CategoryId);
            entity.HasIndex(t => t.IsPinned);
            entity.HasIndex(t => t.LastReplyAt);
            entity.HasIndex(t => t.LastReplyBy);
            entity.HasOne(t => t.Category)
                .WithMany(c => c.Threads)
                .HasForeignKey(t => t.CategoryId);
        });

        modelBuilder.Entity<ForumReply>(entity =>
        {
            entity.ToTable("ForumReplies");
            entity.HasIndex(r => r.ThreadId);
            // Deleting a thread row deletes its replies. Soft-deleting a thread only sets
            // DeletedAt, which is an update, so no cascade runs and its replies are left as they
            // are.
            entity.HasOne(r => r.Thread)
                .WithMany(t => t.Replies)
                .HasForeignKey(r => r.ThreadId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Moderation configuration
        modelBuilder.Entity<UserReport>(entity =>
        {
            entity.ToTable("UserReports");
            // Each column gets its own index, so a filter or sort on any single one of them can
            // use an index.
            entity.HasIndex(r => r.ReportedContentType);
            entity.HasIndex(r => r.Status);
            entity.HasIndex(r => r.ReportedContentId);
            entity.HasIndex(r => r.ReportingUserId);
            entity.HasIndex(r => r.CreatedAt);
        });

        modelBuilder.Entity<ModerationQueueItem>(entity =>
        {
            entity.ToTable("ModerationQueueItems");
            entity.HasIndex(m => m.Status);
            entity.HasIndex(m => m.ContentType);
            entity.HasIndex(m => m.ContentId);
            entity.HasIndex(m => m.SubmittedByUserId);
            entity.HasIndex(m => m.CreatedAt);
            // SetNull keeps the queue item when the flagged content row is deleted, leaving
            // FlaggedContentId empty.
            entity.HasOne(m => m.FlaggedContent)
                .WithMany()
                .HasForeignKey(m => m.FlaggedContentId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ModerationActionLog>(entity =>
        {
            entity.ToTable("ModerationActionLogs");
            entity.HasIndex(a => a.ModerationItemId);
            entity.HasIndex(a => a.ModeratorId);
            entity.HasIndex(a => a.CreatedAt);
        });

        modelBuilder.Entity<ContentFlag>(entity =>
        {
            entity.ToTable("ContentFlags");
            // Unique, so there is at most one ContentFlag per moderation item, counting rows
            // hidden by query filters.
            entity.HasIndex(f => f.ModerationItemId).IsUnique();
            entity.HasIndex(f => new { f.FlagType, f.Resolved });
        });

        modelBuilder.Entity<PushSubscription>(entity =>
        {
            entity.ToTable("PushSubscriptions");
            entity.HasIndex(p => p.UserId);
            entity.HasIndex(p => p.IsActive);
        });

        modelBuilder.Entity<ThreadLike>(entity =>
        {
            entity.ToTable("ThreadLikes");
            // One like per user per thread; a second insert for the same ThreadId and UserId pair
            // fails in the database.
            entity.HasIndex(tl => new { tl.ThreadId, tl.UserId }).IsUnique();
            // Needed separately because the composite above leads with ThreadId and cannot serve a
            // lookup by user alone, such as all threads liked by one user.
            entity.HasIndex(tl => tl.UserId);
            entity.HasOne(tl => tl.Thread)
                .WithMany(t => t.Likes)
                .HasForeignKey(tl => tl.ThreadId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<TelegraphOperatorProgress>(entity =>
        {
            entity.ToTable("TelegraphOperatorProgress");
            // Not unique, so several progress rows may exist for the same user and scenario.
            entity.HasIndex(e => new { e.UserId, e.ScenarioId });
            // Deleting a user deletes their progress rows. This Cascade is set after the Restrict
            // pass, so it stands.
            entity.HasOne(e => e.User)
                .WithMany()
                .HasForeignKey(e => e.UserId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<StreakWager>(entity =>
        {
            entity.ToTable("StreakWagers");
            entity.HasIndex(w => new { w.OrganizationId, w.UserId, w.Status });
            // Both wager indexes lead with OrganizationId; this one serves per-tenant lookups by
            // week and year, optionally narrowed by status.
            entity.HasIndex(w => new { w.OrganizationId, w.Week, w.Year, w.Status });
        });

        modelBuilder.Entity<ExportJob>(entity =>
        {
            entity.ToTable("ExportJobs");
            entity.HasIndex(e => new { e.OrganizationId, e.CreatedAt });
        });

        modelBuilder.Entity<Notification>(entity =>
        {
            entity.ToTable("Notifications");
            // Column order follows the leftmost-prefix rule. A query on OrganizationId and UserId,
            // optionally also IsRead, can use this index and read CreatedAt in order, while a
            // query on UserId alone cannot.
            entity.HasIndex(n => new { n.OrganizationId, n.UserId, n.IsRead, n.CreatedAt });
        });

        modelBuilder.Entity<NotificationPreferences>(entity =>
        {
            entity.ToTable("NotificationPreferences");
            // Unique, so there is one preferences row per user per tenant.
            entity.HasIndex(p => new { p.OrganizationId, p.UserId }).IsUnique();
        });

        modelBuilder.Entity<UserBan>(entity =>
        {
            entity.ToTable("UserBans");
            entity.HasIndex(b => b.UserId);
            entity.HasIndex(b => b.OrganizationId);
            // Carrying RevokedAt and EndDate in the index lets a check of one user's bans within a
            // tenant compare those columns from the index entries.
            entity.HasIndex(b => new { b.OrganizationId, b.UserId, b.RevokedAt, b.EndDate });
        });

        modelBuilder.Entity<UserPreference>(entity =>
        {
            // The unique index below counts every row, including rows hidden by query filters, so
            // a hidden row still blocks a new one for the same tenant and user.
            entity.ToTable("UserPreferences");
            // One row per (tenant, user). Tenant-scoped so a user who joins multiple
            // tenants gets isolated preference state.
            entity.HasIndex(e => new { e.OrganizationId, e.UserId }).IsUnique();
        });

        modelBuilder.Entity<DppSystemSettings>(entity =>
        {
            entity.ToTable("DppSystemSettings");
            // Unique on Platform with no OrganizationId, so the whole database holds one settings
            // row per platform, not one per tenant.
            entity.HasIndex(e => e.Platform).IsUnique();
        });

        modelBuilder.Entity<DppPlatformConnection>(entity =>
        {
            entity.ToTable("DppPlatformConnections");
            // One connection per external account per platform within a tenant; the same external
            // account may still be connected in a different tenant.
            entity.HasIndex(e => new { e.OrganizationId, e.Platform, e.ExternalAccountId }).IsUnique();
        });

        modelBuilder.Entity<DppCampaignPlatform>(entity =>
        {
            entity.ToTable("DppCampaignPlatforms");
            // Unique, so a campaign lists each platform at most once.
            entity.HasIndex(e => new { e.CampaignId, e.Platform }).IsUnique();
        });

        modelBuilder.Entity<DppSyncLog>(entity =>
        {
            entity.ToTable("DppSyncLogs");
            entity.HasIndex(e => e.OrganizationId);
            entity.HasIndex(e => e.EntityId);
        });

        modelBuilder.Entity<DppSocialPostPlatform>(entity =>
        {
            entity.ToTable("DppSocialPostPlatforms");
            // Not unique, unlike DppCampaignPlatform, so a post may have several rows for the same
            // platform.
            entity.HasIndex(e => new { e.SocialPostId, e.Platform });
        });

        modelBuilder.Entity<DppWebhookEvent>(entity =>
        {
            entity.ToTable("DppWebhookEvents");
            // Platform comes first, then ReceivedAt, so events for one platform can be read in
            // arrival order.
            entity.HasIndex(e => new { e.Platform, e.ReceivedAt });
            entity.HasIndex(e => e.OrganizationId);
        });

        modelBuilder.Entity<DppContentPillar>(entity =>
        {
            entity.ToTable("DppContentPillars");
            entity.HasIndex(e => e.OrganizationId);
        });

        modelBuilder.Entity<DppEngagementMetrics>(entity =>
        {
            entity.ToTable("DppEngagementMetrics");
            entity.HasIndex(e => new { e.OrganizationId, e.Platform });
            entity.HasIndex(e => e.LastUpdated);
        });

        modelBuilder.Entity<DppInboxConversation>(entity =>
        {
            entity.ToTable("DppInboxConversations");
            entity.HasIndex(e => e.OrganizationId);
            // Unique on Platform and ExternalThreadId without OrganizationId, so an external
            // thread can be stored only once in the whole table; a second insert of the same pair
            // fails even from another organization.
            entity.HasIndex(e => new { e.Platform, e.ExternalThreadId }).IsUnique();
            entity.HasIndex(e => e.Status);
            entity.HasIndex(e => e.LastMessageAt);
        });

        modelBuilder.Entity<DppInboxMessage>(entity =>
        {
            entity.ToTable("DppInboxMessages");
            // ConversationId followed by SentAt lets a conversation's messages be read in time
            // order.
            entity.HasIndex(e => new { e.ConversationId, e.SentAt });
            // A repeated insert of the same platform and external message id fails on this unique
            // index instead of storing a duplicate.
            entity.HasIndex(e => new { e.Platform, e.ExternalMessageId }).IsUnique();
        });

        modelBuilder.Entity<DppInboxLabel>(entity =>
        {
            entity.ToTable("DppInboxLabels");
            // Non-unique, so two labels may share a name; the same holds for the templates and
            // auto-responses below.
            entity.HasIndex(e => e.Name);
        });

        modelBuilder.Entity<DppMessageTemplate>(entity =>
        {
            entity.ToTable("DppMessageTemplates");
            entity.HasIndex(e => e.Name);
        });

        modelBuilder.Entity<DppAutoResponse>(entity =>
        {
            entity.ToTable("DppAutoResponses");
            entity.HasIndex(e => e.Name);
        });

        modelBuilder.Entity<DppListeningQuery>(entity =>
        {
            entity.ToTable("DppListeningQueries");
            entity.HasIndex(e => e.OrganizationId);
        });

        modelBuilder.Entity<DppListeningMention>(entity =>
        {
            entity.ToTable("DppListeningMentions");
            entity.HasIndex(e => new { e.QueryId, e.Platform });
            entity.HasIndex(e => e.MentionedAt);
        });

        modelBuilder.Entity<DppCompetitor>(entity =>
        {
            // Only the table name is set here; keys, columns and relationships come from
            // conventions or the assembly configurations.
            entity.ToTable("DppCompetitors");
        });

        modelBuilder.Entity<DppCompetitorAccount>(entity =>
        {
            entity.ToTable("DppCompetitorAccounts");
            // Unique, so a competitor has at most one account per platform.
            entity.HasIndex(e => new { e.CompetitorId, e.Platform }).IsUnique();
        });

        modelBuilder.Entity<DppCompetitorMetrics>(entity =>
        {
            entity.ToTable("DppCompetitorMetrics");
            // RecordedAt precedes Platform, so a RecordedAt range for one account is found first
            // and Platform is checked within it.
            entity.HasIndex(e => new { e.CompetitorAccountId, e.RecordedAt, e.Platform });
        });

        modelBuilder.Entity<DppChatbotConfig>(entity =>
        {
            entity.ToTable("DppChatbotConfigs");
        });

        modelBuilder.Entity<DppChatbotConversation>(entity =>
        {
            entity.ToTable("DppChatbotConversations");
            entity.HasIndex(e => new { e.ChatbotConfigId, e.SessionToken });
        });

        modelBuilder.Entity<DppSocialPost>(entity =>
        {
            entity.ToTable("DppSocialPosts");
        });

        // Research entity configurations
        modelBuilder.Entity<ResearchSource>(entity =>
        {
            entity.ToTable("ResearchSources");
            // The DeletedAt index supports the soft-delete filter's DeletedAt == null check; the
            // same index recurs on the Prototype, Model and RailCommand tables below.
            entity.HasIndex(e => new { e.SourceId, e.Status });
            entity.HasIndex(e => e.DeletedAt);
            // Deleting the assigned user clears AssignedToId and keeps the source.
            entity.HasOne(e => e.AssignedTo)
                .WithMany()
                .HasForeignKey(e => e.AssignedToId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ResearchFact>(entity =>
        {
            entity.ToTable("ResearchFacts");
            entity.HasIndex(e => new { e.SourceId, e.ResearchSourceId });
            entity.HasIndex(e => e.DeletedAt);
            // Each Research child has two keys. ResearchSourceId deletes the child together with
            // its ResearchSource row, and SourceId is cleared when its target row is deleted. The
            // Cascade applies only to real deletes, so setting DeletedAt on a ResearchSource
            // leaves its facts untouched.
            entity.HasOne(e => e.ResearchSource)
                .WithMany(s => s.Facts)
                .HasForeignKey(e => e.ResearchSourceId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Source)
                .WithMany()
                .HasForeignKey(e => e.SourceId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ResearchPhoto>(entity =>
        {
            entity.ToTable("ResearchPhotos");
            entity.HasIndex(e => new { e.SourceId, e.ResearchSourceId });
            // Same two-key pattern as ResearchFact, and it is repeated for documents and external
            // links.
            entity.HasOne(e => e.ResearchSource)
                .WithMany(s => s.Photos)
                .HasForeignKey(e => e.ResearchSourceId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Source)
                .WithMany()
                .HasForeignKey(e => e.SourceId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ResearchDocument>(entity =>
        {
            entity.ToTable("ResearchDocuments");
            entity.HasIndex(e => new { e.SourceId, e.ResearchSourceId });
            entity.HasOne(e => e.ResearchSource)
                .WithMany(s => s.Documents)
                .HasForeignKey(e => e.ResearchSourceId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Source)
                .WithMany()
                .HasForeignKey(e => e.SourceId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ResearchExternalLink>(entity =>
        {
            entity.ToTable("ResearchExternalLinks");
            entity.HasIndex(e => new { e.SourceId, e.ResearchSourceId });
            entity.HasOne(e => e.ResearchSource)
                .WithMany(s => s.ExternalLinks)
                .HasForeignKey(e => e.ResearchSourceId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Source)
                .WithMany()
                .HasForeignKey(e => e.SourceId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<ResearchEntitySummary>(entity =>
        {
            entity.ToTable("ResearchEntitySummaries");
            entity.HasIndex(e => e.SourceId);
            entity.HasIndex(e => e.ResearchSourceId);
            // Summaries are deleted with their ResearchSource, but unlike the other children they
            // have no SourceId relationship configured in this method.
            entity.HasOne(e => e.ResearchSource)
                .WithMany(s => s.EntitySummaries)
                .HasForeignKey(e => e.ResearchSourceId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Prototype entity configurations
        modelBuilder.Entity<PrototypeRailroad>(entity =>
        {
            entity.ToTable("PrototypeRailroads");
            // Composite indexes lead with SourceId, so rows for one source can be narrowed by
            // DataStatus, and on some tables also by a type column, within the same index.
            entity.HasIndex(e => new { e.SourceId, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PrototypeLocation>(entity =>
        {
            entity.ToTable("PrototypeLocations");
            entity.HasIndex(e => new { e.SourceId, e.Purpose, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PrototypeStructure>(entity =>
        {
            entity.ToTable("PrototypeStructures");
            entity.HasIndex(e => new { e.SourceId, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PrototypePerson>(entity =>
        {
            entity.ToTable("PrototypePeople");
            entity.HasIndex(e => new { e.SourceId, e.PersonType, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PrototypeCompany>(entity =>
        {
            entity.ToTable("PrototypeCompanies");
            entity.HasIndex(e => new { e.SourceId, e.CompanyType, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PrototypeEra>(entity =>
        {
            entity.ToTable("PrototypeEras");
            entity.HasIndex(e => new { e.SourceId, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        // Model entity configurations
        modelBuilder.Entity<ModelManufacturer>(entity =>
        {
            entity.ToTable("ModelManufacturers");
            entity.HasIndex(e => new { e.SourceId, e.DataStatus });
            // Name comes before Scale, so this index serves lookups by name and by name plus
            // scale, but not by scale alone.
            entity.HasIndex(e => new { e.Name, e.Scale });
            entity.HasIndex(e => e.IsPelvaVanPartner);
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<ModelProductLine>(entity =>
        {
            entity.ToTable("ModelProductLines");
            entity.HasIndex(e => new { e.ManufacturerId, e.Name });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<ModelProduct>(entity =>
        {
            entity.ToTable("ModelProducts");
            // Set after ConfigureDecimalPrecision ran, so these explicit column types are the last
            // word for both properties. decimal(10,2) keeps two places after the point and eight
            // before, so the largest value is 99,999,999.99.
            entity.Property(e => e.Msrp).HasColumnType("decimal(10,2)");
            entity.Property(e => e.FirstPublicTeardownCostUsd).HasColumnType("decimal(10,2)");
            entity.HasIndex(e => new { e.ManufacturerId, e.Sku });
            // Each token resolves to at most one product row, counting rows hidden by query
            // filters.
            entity.HasIndex(e => e.QrCodeToken).IsUnique();
            entity.HasIndex(e => new { e.ModelReadinessScore, e.Score });
            entity.HasIndex(e => e.DataStatus);
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<ModelReview>(entity =>
        {
            entity.ToTable("ModelReviews");
            // ProductId leads, so a product's reviews are found first and then narrowed by tenant,
            // status and review date.
            entity.HasIndex(e => new { e.ProductId, e.OrganizationId, e.Status, e.ReviewDate });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<ModelRetailer>(entity =>
        {
            entity.ToTable("ModelRetailers");
            entity.HasIndex(e => e.Type);
            entity.HasIndex(e => e.DataStatus);
            entity.HasIndex(e => e.IsPelvaVanPartner);
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<ModelProductAvailability>(entity =>
        {
            entity.ToTable("ModelProductAvailabilities");
            entity.HasIndex(e => new { e.ProductId, e.RetailerId, e.DataStatus });
            entity.HasIndex(e => e.DeletedAt);
        });

        // ===== RailCommand entity configurations =====

        modelBuilder.Entity<LayoutGraphNode>(entity =>
        {
            entity.ToTable("LayoutGraphNodes");
            // Both indexes start with OrganizationId and LayoutId, scoping graph queries to one
            // layout in one tenant.
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.NodeType });
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.IsAccessible });
            // Removing a product line clears the node's reference rather than deleting the node.
            entity.HasOne(e => e.ProductLine)
                .WithMany()
                .HasForeignKey(e => e.ProductLineId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<LayoutGraphEdge>(entity =>
        {
            entity.ToTable("LayoutGraphEdges");
            // Deleting either the source node or the target node deletes the edge, so no edge row
            // is left pointing at a deleted node.
            entity.HasOne(e => e.SourceNode)
                .WithMany(n => n.OutgoingEdges)
                .HasForeignKey(e => e.SourceNodeId)
                .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.TargetNode)
                .WithMany(n => n.IncomingEdges)
                .HasForeignKey(e => e.TargetNodeId)
                .OnDelete(DeleteBehavior.Cascade);
            // One index per direction, so both the outgoing and the incoming edges of a node can
            // be looked up.
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.SourceNodeId });
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.TargetNodeId });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<HardwareBinding>(entity =>
        {
            entity.ToTable("HardwareBindings");
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.TargetType });
            entity.HasIndex(e => new { e.OrganizationId, e.TargetElementId, e.IsActive });
            entity.HasIndex(e => new { e.OrganizationId, e.GroupId, e.Priority });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<CommodityAssignment>(entity =>
        {
            entity.ToTable("CommodityAssignments");
            // Deleting the destination clears DestinationId and keeps the assignment.
            entity.HasOne(e => e.Destination)
                .WithMany()
                .HasForeignKey(e => e.DestinationId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.IsActive });
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.Direction });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<OperationsEvent>(entity =>
        {
            entity.ToTable("OperationsEvents");
            // The event row is kept when the row it points to through TriggeredById is deleted;
            // the same applies to OverriddenById below.
            entity.HasOne(e => e.TriggeredBy)
                .WithMany()
                .HasForeignKey(e => e.TriggeredById)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.EventType });
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.ScheduledStart });
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<OperationsVariable>(entity =>
        {
            entity.ToTable("OperationsVariables");
            entity.HasOne(e => e.OverriddenBy)
                .WithMany()
                .HasForeignKey(e => e.OverriddenById)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.VariableType });
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId, e.IsLocked });
            entity.HasIndex(e => e.DeletedAt);
        });

        // Registers the type with conventions only. The filter and Restrict passes above acted
        // only on types already in the model when they ran, while the final Id pass still covers
        // this type if it derives from BaseEntity.
        modelBuilder.Entity<BranchingRule>();

        modelBuilder.Entity<PuzzleGraphTemplate>();

        modelBuilder.Entity<MeshSession>();

        modelBuilder.Entity<MeshNode>(entity =>
        {
            entity.ToTable("MeshNodes");
            entity.HasIndex(e => new { e.OrganizationId, e.SessionId });
            // Unique, so within a tenant a layout node appears at most once in a mesh session.
            entity.HasIndex(e => new { e.OrganizationId, e.SessionId, e.LayoutNodePublicId })
                .IsUnique();
            entity.HasIndex(e => new { e.OrganizationId, e.SessionId, e.IsEntryPoint });
            entity.HasIndex(e => new { e.OrganizationId, e.SessionId, e.IsReceiver });
            entity.HasIndex(e => e.DeletedAt);
        });

        // ===== Power District overlay entities =====

        modelBuilder.Entity<PowerDistrict>(entity =>
        {
            entity.ToTable("PowerDistricts");
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId });
            entity.HasIndex(e => new { e.OrganizationId, e.PowerState });
            // These values are stored as strings; for an enum, renaming a member changes what is
            // written, and rows stored under the old name no longer convert. The same applies to
            // Band below.
            entity.Property(e => e.DeviceType).HasConversion<string>();
            entity.Property(e => e.PowerState).HasConversion<string>();
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<PowerDistrictEdge>();

        modelBuilder.Entity<SwitchboardCell>(entity =>
        {
            entity.ToTable("SwitchboardCells");
            entity.HasIndex(e => new { e.OrganizationId, e.PanelId, e.GraphNodeId });
            entity.HasIndex(e => new { e.OrganizationId, e.PowerDistrictPublicId });
            entity.Property(e => e.Band).HasConversion<string>();
            entity.HasIndex(e => e.DeletedAt);
        });

        modelBuilder.Entity<SwitchboardPanel>();

        modelBuilder.Entity<SwitchboardElementType>(entity =>
        {
            entity.ToTable("SwitchboardElementTypes");
            entity.HasIndex(e => new { e.OrganizationId, e.LayoutId });
            // Codes are unique per tenant across all layouts, since LayoutId is not part of this
            // index.
            entity.HasIndex(e => new { e.OrganizationId, e.Code })
                .IsUnique();
            entity.HasIndex(e => e.DeletedAt);
        });

        // A BaseEntity carries its Id from construction, so the key is a value the application
        // sets: a new entity reached through a navigation of a tracked one is inserted, not taken
        // for an existing row. Runs last so every BaseEntity type in the model is covered.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(t => typeof(BaseEntity).IsAssignableFrom(t.ClrType)))
        {
            // Looked up by name on each BaseEntity type; a type with no mapped Id is skipped.
            var idProperty = entityType.FindProperty(nameof(BaseEntity.Id));
            if (idProperty is not null)
            {
                // With Never, EF does not generate keys, so every entity must already have its Id
                // when it is added. Otherwise a new entity with a non-default key found through a
                // tracked navigation is treated as existing, and SaveChanges fails with a
                // concurrency exception when its UPDATE affects no rows.
                idProperty.ValueGenerated = Microsoft.EntityFrameworkCore.Metadata.ValueGenerated.Never;
            }
        }
    }
}
