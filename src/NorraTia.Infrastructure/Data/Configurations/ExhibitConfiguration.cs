/*
 * Maps exhibits to the Exhibits table on top of the shared base configuration. It bounds the text
 * columns, stores Status by name and packs ItemIds into one JSON string column. It indexes the
 * museum, status and date columns used for lookups. The museum link is a required foreign key to
 * Organization that blocks deletes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// EF Core configuration for the Exhibit entity, mapped to the Exhibits table.
/// ExhibitStatus is stored as a string column.
/// </summary>
public class ExhibitConfiguration : BaseEntityConfiguration<Exhibit>
{
    public override void Configure(EntityTypeBuilder<Exhibit> builder)
    {
        base.Configure(builder);

        builder.ToTable("Exhibits");

        builder.Property(e => e.OrganizationId)
            .IsRequired();

        builder.Property(e => e.MuseumId)
            .IsRequired();

        builder.Property(e => e.Name)
            .IsRequired()
            .HasMaxLength(200);

        builder.Property(e => e.Description)
            .IsRequired()
            .HasMaxLength(2000);

        // HasConversion<string> writes the enum member's name, so every name must fit in 20
        // characters, and renaming a member stops existing rows from reading back.
        builder.Property(e => e.Status)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(20);

        builder.Property(e => e.StartDate);
        builder.Property(e => e.EndDate);

        builder.Property(e => e.CuratorNotes)
            .HasMaxLength(4000);

        builder.Property(e => e.PublicNotes)
            .HasMaxLength(4000);

        builder.Property(e => e.ThumbnailPhotoId);

        // ItemIds: serialized as JSON into a string column.
        builder.Property(e => e.ItemIds)
            .IsRequired()
            .HasConversion<string>(
                v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                v => System.Text.Json.JsonSerializer.Deserialize<List<Guid>>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? new List<Guid>())
            .Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<List<Guid>>(
                (c1, c2) => c1!.SequenceEqual(c2!),
                c => c.Aggregate(0, (a, v) => HashCode.Combine(a, v.GetHashCode())),
                c => c.ToList()));

        builder.HasIndex(e => e.OrganizationId).HasDatabaseName("IX_Exhibits_OrganizationId");
        builder.HasIndex(e => e.MuseumId).HasDatabaseName("IX_Exhibits_MuseumId");
        builder.HasIndex(e => e.Status).HasDatabaseName("IX_Exhibits_Status");
        builder.HasIndex(e => new { e.MuseumId, e.Status }).HasDatabaseName("IX_Exhibits_MuseumId_Status");
        builder.HasIndex(e => e.StartDate).HasDatabaseName("IX_Exhibits_StartDate");
        builder.HasIndex(e => e.EndDate).HasDatabaseName("IX_Exhibits_EndDate");
        builder.HasIndex(e => new { e.MuseumId, e.Status })
            .HasDatabaseName("IX_Exhibits_MuseumId_Status_Active")
            .HasFilter("[DeletedAt] IS NULL");

        // Restrict makes the database refuse to delete an organization that any exhibit still
        // references as its museum.
        builder.HasOne<Organization>(e => e.Museum)
            .WithMany()
            .HasForeignKey(e => e.MuseumId)
            .OnDelete(DeleteBehavior.Restrict);

        // Photos is not mapped on the exhibit side.
        builder.Ignore(e => e.Photos);
    }
}
