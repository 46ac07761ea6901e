/*
 * Maps operations districts to the OperationsDistricts table. Each district belongs to a
 * subdivision within an organization and has optional start and end mileposts and a supervisor.
 * All its indexes skip soft-deleted rows through a DeletedAt filter, and a unique one keeps live
 * names distinct per organization and subdivision.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums.Operations;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for OperationsDistrict entity.
/// </summary>
public class OperationsDistrictConfiguration : BaseEntityConfiguration<OperationsDistrict>
{
    public override void Configure(EntityTypeBuilder<OperationsDistrict> builder)
    {
        base.Configure(builder);

        builder.ToTable("OperationsDistricts");

        builder.Property(d => d.OrganizationId)
            .IsRequired();

        builder.Property(d => d.SubdivisionId)
            .IsRequired();

        builder.Property(d => d.Name)
            .IsRequired()
            .HasMaxLength(100);

        // DistrictType is stored as text. Its database default, converted to the name Revenue,
        // applies when EF omits the column on insert.
        builder.Property(d => d.DistrictType)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50)
            .HasDefaultValue(DistrictType.Revenue);

        // Mileposts keep one decimal place with up to seven digits before it, e.g. 142.5.
        builder.Property(d => d.StartMilepost)
            .HasPrecision(8, 1);

        builder.Property(d => d.EndMilepost)
            .HasPrecision(8, 1);

        builder.Property(d => d.Supervisor)
            .HasMaxLength(100);

        // Indexes
        builder.HasIndex(d => d.OrganizationId)
            .HasFilter("[DeletedAt] IS NULL");

        // Filtered indexes contain only rows whose DeletedAt is null. So in the unique index
        // below, a soft-deleted district named East frees that name for reuse, while two live East
        // districts in the same subdivision are rejected.
        builder.HasIndex(d => d.SubdivisionId)
            .HasFilter("[DeletedAt] IS NULL");

        // Unique: district name must be unique per subdivision within org
        builder.HasIndex(d => new { d.OrganizationId, d.SubdivisionId, d.Name })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
    }
}
