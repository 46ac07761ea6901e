using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>EF mapping for <see cref="DecoderDefinition"/>.
///
/// <para>
/// - filtered unique on the natural key (Organization/Manufacturer/Family/Model)
///   excluding soft-deleted rows, so re-uploading the same catalog entry
///   collides rather than duplicates
/// - no global query filter: DeletedAt == null is enforced at the query
///   site</para></summary>
public class DecoderDefinitionConfiguration : BaseEntityConfiguration<DecoderDefinition>
{
    public override void Configure(EntityTypeBuilder<DecoderDefinition> builder)
    {
        base.Configure(builder);

        builder.ToTable("DecoderDefinitions");

        builder.Property(d => d.OrganizationId).IsRequired();
        // Each key part is capped at 100 characters, so the unique index stays within SQL Server
        // key-size limits.
        builder.Property(d => d.Manufacturer).IsRequired().HasMaxLength(100);
        builder.Property(d => d.Family).IsRequired().HasMaxLength(100);
        builder.Property(d => d.Model).IsRequired().HasMaxLength(100);
        // Optional; not part of the natural key, so one upload may come from any file name.
        builder.Property(d => d.SourceFileName).HasMaxLength(255);

        builder.HasIndex(d => d.OrganizationId)
            .HasDatabaseName("IX_DecoderDefinitions_OrganizationId");

        // A live definition can be replaced only after the previous one has its DeletedAt set.
        builder.HasIndex(d => new { d.OrganizationId, d.Manufacturer, d.Family, d.Model })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL")
            .HasDatabaseName("UX_DecoderDefinitions_Org_Mfg_Family_Model");
    }
}
