/*
 * Maps rule override sessions to the RuleOverrideSessions table, holding a session type stored as
 * text, a name, start and end times and an optional link to an operations session. Its indexes
 * cover organization and operations session lookups and allow at most one live OrgSystem session
 * per organization.
 */
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

public class RuleOverrideSessionConfiguration : BaseEntityConfiguration<RuleOverrideSession>
{
    public override void Configure(EntityTypeBuilder<RuleOverrideSession> builder)
    {
        base.Configure(builder);

        builder.ToTable("RuleOverrideSessions");

        builder.Property(s => s.OrganizationId).IsRequired();
        // The enum is stored by member name, so renaming a member changes what new rows hold and
        // leaves existing rows with the old text, and names longer than 20 characters do not fit
        // the column.
        builder.Property(s => s.SessionType).IsRequired().HasMaxLength(20).HasConversion<string>();
        builder.Property(s => s.Name).IsRequired().HasMaxLength(200);
        builder.Property(s => s.OpsSessionId);
        builder.Property(s => s.StartedAt).IsRequired();
        builder.Property(s => s.EndedAt);

        builder.HasOne(s => s.OpsSession)
            .WithMany()
            .HasForeignKey(s => s.OpsSessionId)
            .OnDelete(DeleteBehavior.NoAction);

        builder.HasIndex(s => s.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        // Unique only over live rows whose SessionType text is 'OrgSystem'. That literal must
        // match the stored enum name. An organization may keep any number of other sessions and of
        // soft-deleted OrgSystem ones.
        builder.HasIndex(s => s.OrganizationId)
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL AND [SessionType] = 'OrgSystem'")
            .HasDatabaseName("UQ_RuleOverrideSessions_OrgSystem_PerOrg");

        builder.HasIndex(s => s.OpsSessionId)
            .HasFilter("[DeletedAt] IS NULL AND [OpsSessionId] IS NOT NULL");
    }
}
