/*
 * Configures moderation reputation, suspension and appeal records for Entity Framework Core on top
 * of the shared base setup, in tables named without an explicit schema. Enum fields such as tiers,
 * scopes, statuses and decisions are stored by name as text. Long free text uses nvarchar(max),
 * while short labels are capped. An appeal may point to a suspension through SuspensionId, and
 * deleting a suspension that appeals reference is refused rather than cascaded.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Moderation;

namespace NorraTia.Infrastructure.Data.Configurations.Moderation;

public class PlayerReputationConfiguration : BaseEntityConfiguration<PlayerReputation>
{
    public override void Configure(EntityTypeBuilder<PlayerReputation> builder)
    {
        base.Configure(builder);
        
        builder.ToTable("PlayerReputation");
        
        builder.Property(e => e.OrganizationId)
            .IsRequired();
        
        builder.Property(e => e.UserId)
            .IsRequired();
        
        // Precision 5 with scale 2 limits the score to the range from -999.99 to 999.99.
        builder.Property(e => e.ReputationScore)
            .IsRequired()
            .HasPrecision(5, 2);
        
        builder.Property(e => e.ReputationTier)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(40);
        
        // The key is UserId alone, not UserId with OrganizationId, so a user can hold only one
        // live reputation row across all organizations, while rows with DeletedAt set are exempt.
        builder.HasIndex(e => e.UserId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        
        // These two indexes carry no DeletedAt filter, so deleted rows stay in them.
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.ReputationTier);
    }
}

public class UserSuspensionConfiguration : BaseEntityConfiguration<UserSuspension>
{
    public override void Configure(EntityTypeBuilder<UserSuspension> builder)
    {
        base.Configure(builder);
        
        builder.ToTable("UserSuspensions");
        
        builder.Property(e => e.OrganizationId)
            .IsRequired();
        
        builder.Property(e => e.UserId)
            .IsRequired();
        
        builder.Property(e => e.ModerationActionId)
            .IsRequired();
        
        // SuspensionType and Scope are stored as enum names, so the 100-character limit bounds the
        // longest name.
        builder.Property(e => e.SuspensionType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(100);
        
        builder.Property(e => e.Scope)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(100);
        
        builder.Property(e => e.Reason)
            .IsRequired()
            .HasMaxLength(1000);
        
        builder.Property(e => e.PublicReason)
            .IsRequired()
            .HasMaxLength(1000);
        
        // These three columns take unbounded text, unlike the length-capped reason fields above.
        builder.Property(e => e.InternalNotes)
            .HasColumnType("nvarchar(max)");
        
        builder.Property(e => e.RestrictedFeatures)
            .HasColumnType("nvarchar(max)");
        
        builder.Property(e => e.AllowedActions)
            .HasColumnType("nvarchar(max)");
        
        builder.Property(e => e.EndReason)
            .HasMaxLength(100);
        
        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.UserId);
        // Only this index is limited to rows with a null DeletedAt, whereas the OrganizationId and
        // UserId indexes above include deleted rows too.
        builder.HasIndex(e => e.IsActive)
            .HasFilter("[DeletedAt] IS NULL");
    }
}

public class ModerationAppealConfiguration : BaseEntityConfiguration<ModerationAppeal>
{
    public override void Configure(EntityTypeBuilder<ModerationAppeal> builder)
    {
        base.Configure(builder);

        builder.ToTable("ModerationAppeals");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.UserId)
            .IsRequired();

        builder.Property(e => e.ModerationActionId)
            .IsRequired();

        // Appeal text and evidence are unbounded, while OriginalActionType and OriginalReason
        // below are capped at 100 and 1000 characters.
        builder.Property(e => e.AppealReason)
            .IsRequired()
            .HasColumnType("nvarchar(max)");
        builder.Property(e => e.PlayerStatement)
            .IsRequired()
            .HasColumnType("nvarchar(max)");
        builder.Property(e => e.Evidence)
            .HasColumnType("nvarchar(max)");
        builder.Property(e => e.NewEvidenceDescription)
            .HasColumnType("nvarchar(max)");

        builder.Property(e => e.OriginalActionType)
            .IsRequired()
            .HasMaxLength(100);

        builder.Property(e => e.OriginalReason)
            .IsRequired()
            .HasMaxLength(1000);

        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(40);

        // Priority and Decision are not marked required, so whether they may be null follows their
        // property types, and when set they are stored as enum names up to 40 characters.
        builder.Property(e => e.Priority)
            .HasConversion<string>()
            .HasMaxLength(40);

        builder.Property(e => e.Decision)
            .HasConversion<string>()
            .HasMaxLength(40);

        builder.Property(e => e.ReviewNotes)
            .HasColumnType("nvarchar(max)");

        builder.Property(e => e.DecisionReason)
            .HasColumnType("nvarchar(max)");

        builder.Property(e => e.DecisionPublicMessage)
            .HasMaxLength(2000);

        builder.Property(e => e.NewActionType)
            .HasMaxLength(100);

        builder.HasIndex(e => e.OrganizationId);
        builder.HasIndex(e => e.UserId);
        builder.HasIndex(e => e.Status);

        // Suspension navigation (optional)
        builder.HasOne(e => e.Suspension)
            .WithMany()
            .HasForeignKey(e => e.SuspensionId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
