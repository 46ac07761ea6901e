using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core fluent configuration for <see cref="SpurSchedule"/>. The aggregate
/// root cascades to its child <see cref="SpurScheduleItem"/> rows and stores
/// the selection mode as a length-bounded string conversion so plain SELECT
/// statements remain human-readable.
/// </summary>
public class SpurScheduleConfiguration : BaseEntityConfiguration<SpurSchedule>
{
    public override void Configure(EntityTypeBuilder<SpurSchedule> builder)
    {
        base.Configure(builder);

        builder.ToTable("SpurSchedules");

        builder.Property(s => s.OrganizationId).IsRequired();
        builder.Property(s => s.LayoutId).IsRequired();

        builder.Property(s => s.Name)
            .IsRequired()
            .HasMaxLength(120);

        // The enum is stored as its member name, so renaming a member changes what is written and
        // leaves older rows unmatched. Names longer than 50 characters do not fit.
        builder.Property(s => s.SelectionMode)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        // Deleting a schedule row deletes its items in the database. A soft delete that only sets
        // DeletedAt does not trigger this.
        builder.HasMany(s => s.Items)
            .WithOne()
            .HasForeignKey(i => i.SpurScheduleId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasIndex(s => s.OrganizationId)
            .HasDatabaseName("IX_SpurSchedules_OrganizationId");

        builder.HasIndex(s => s.LayoutId)
            .HasDatabaseName("IX_SpurSchedules_LayoutId")
            .HasFilter("[DeletedAt] IS NULL");
    }
}
