/*
 * Maps capital programs and their milestones to dbo tables for Entity Framework Core, after the
 * shared base setup runs. Each milestone links to one program through ProgramId, and every index
 * skips rows whose DeletedAt is set.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand.Engineering;

namespace NorraTia.Infrastructure.Data.Configurations.Engineering;

public class CapitalProgramConfiguration : BaseEntityConfiguration<CapitalProgram>
{
    public override void Configure(EntityTypeBuilder<CapitalProgram> builder)
    {
        base.Configure(builder);

        builder.ToTable("CapitalPrograms", "dbo");

        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);
        // Enums are stored by name as text, so a member name longer than 20 characters would not
        // fit the column.
        builder.Property(e => e.Category).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.Status).IsRequired().HasConversion<string>().HasMaxLength(20);
        builder.Property(e => e.BudgetAmount).HasPrecision(18, 2);
        builder.Property(e => e.SpentAmount).HasPrecision(18, 2);

        // Uniqueness holds only among rows with a null DeletedAt, so a row with DeletedAt set no
        // longer counts against its PublicId.
        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => e.LayoutId).HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.OrganizationId, e.Status }).HasFilter("[DeletedAt] IS NULL");
    }
}

public class CapitalProgramMilestoneConfiguration : BaseEntityConfiguration<CapitalProgramMilestone>
{
    public override void Configure(EntityTypeBuilder<CapitalProgramMilestone> builder)
    {
        base.Configure(builder);

        builder.ToTable("CapitalProgramMilestones", "dbo");

        builder.Property(e => e.Name).IsRequired().HasMaxLength(200);

        // Restrict means deleting a program does not cascade to its milestones, and the delete
        // fails while milestones still reference it.
        builder.HasOne<CapitalProgram>(e => e.Program)
            .WithMany()
            .HasForeignKey(e => e.ProgramId)
            .OnDelete(DeleteBehavior.Restrict);

        builder.HasIndex(e => e.PublicId).IsUnique().HasFilter("[DeletedAt] IS NULL");
        builder.HasIndex(e => new { e.ProgramId, e.SortOrder }).HasFilter("[DeletedAt] IS NULL");
    }
}
