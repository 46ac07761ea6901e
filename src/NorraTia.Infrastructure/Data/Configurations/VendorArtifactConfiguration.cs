/*
 * Maps the VendorArtifact entity to a table of the same name with ArtifactId as its single-column
 * key; every other property is left to EF Core conventions.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.Telemetry;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Maps vendor artifacts; ArtifactId is the key.
/// </summary>
internal sealed class VendorArtifactConfiguration : IEntityTypeConfiguration<VendorArtifact>
{
    public void Configure(EntityTypeBuilder<VendorArtifact> b)
    {
        b.ToTable("VendorArtifact");
        b.HasKey(x => x.ArtifactId);
    }
}
