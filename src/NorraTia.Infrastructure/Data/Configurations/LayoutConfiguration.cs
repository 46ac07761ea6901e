/*
 * Maps the Layout entity to the Layouts table for Entity Framework Core: it runs the shared base
 * configuration first, then adds column limits, defaults, conversions, indexes and relationships.
 * Dimensions is an owned type, so its columns live in the Layouts row. Features and Metadata are
 * each held in one JSON text column, with a value comparer so in-place edits are tracked.
 * IntegrationMode is stored as its enum name, and reading also accepts the older text "PaperOps"
 * as AirGapped; any other unknown text makes Enum.Parse throw when the row loads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using System.Text.Json;

namespace NorraTia.Infrastructure.Data.Configurations;

public class LayoutConfiguration : BaseEntityConfiguration<Layout>
{
    public override void Configure(EntityTypeBuilder<Layout> builder)
    {
        // Runs the base configuration before the Layouts-specific settings, so calls below on the
        // same builder can add to or replace what the base set.
        base.Configure(builder);

        builder.ToTable("Layouts");

        builder.Property(l => l.OrganizationId)
            .IsRequired();

        builder.Property(l => l.Name)
            .IsRequired()
            .HasMaxLength(255);

        builder.Property(l => l.Description)
            .HasMaxLength(1000);

        builder.Property(l => l.Scale)
            .IsRequired()
            .HasMaxLength(20);

        builder.Property(l => l.Theme)
            .HasMaxLength(255);

        builder.Property(l => l.Location)
            .HasMaxLength(255);

        // Status is saved as the enum member's name, not its number, so renaming a member makes
        // existing rows fail to load, while reordering members is harmless.
        builder.Property(l => l.Status)
            .IsRequired()
            .HasConversion<string>();

        builder.Property(l => l.ConstructionStarted);

        builder.Property(l => l.ConstructionCompleted);

        builder.Property(l => l.IsPublic)
            .IsRequired()
            .HasDefaultValue(false);

        // Configure Dimensions as owned type
        builder.OwnsOne(l => l.Dimensions, dimensions =>
        {
            // Precision 10, scale 2 allows values up to 99,999,999.99 feet; a length entered as
            // 12.345 keeps only two decimal places in the column.
            dimensions.Property(d => d.LengthFeet)
                .HasPrecision(10, 2);

            dimensions.Property(d => d.WidthFeet)
                .HasPrecision(10, 2);

            dimensions.Property(d => d.HeightFeet)
                .HasPrecision(10, 2);

            dimensions.Property(d => d.SquareFeet)
                .HasPrecision(10, 2);

            dimensions.Property(d => d.Shape)
                .HasMaxLength(100);

            dimensions.Property(d => d.Levels)
                .IsRequired();
        });

        // Configure Features as JSON (convert list to JSON string)
        var featuresComparer = new ValueComparer<List<string>>(
            (l1, l2) => JsonSerializer.Serialize(l1, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(l2, (JsonSerializerOptions?)null),
            l => l == null ? 0 : JsonSerializer.Serialize(l, (JsonSerializerOptions?)null).GetHashCode(),
            l => l == null ? new List<string>() : JsonSerializer.Deserialize<List<string>>(JsonSerializer.Serialize(l, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!);

        // The list is written as a JSON array string and read back with Deserialize. The comparer
        // above decides equality by comparing serialized text, so ["a","b"] and ["b","a"] count as
        // different and reordering marks the row modified. Its snapshot is a
        // serialize-then-deserialize copy, which keeps the tracked original separate from the live
        // list, so an Add or Remove on the same instance is noticed at SaveChanges. A null list
        // hashes to 0 and snapshots as an empty list.
        builder.Property(l => l.Features)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<List<string>>(v, (JsonSerializerOptions?)null)!)
            .Metadata.SetValueComparer(featuresComparer);

        // Configure Metadata as JSON
        var metadataComparer = new ValueComparer<Dictionary<string, object>>(
            (d1, d2) => JsonSerializer.Serialize(d1, (JsonSerializerOptions?)null) == JsonSerializer.Serialize(d2, (JsonSerializerOptions?)null),
            d => d == null ? 0 : JsonSerializer.Serialize(d, (JsonSerializerOptions?)null).GetHashCode(),
            d => d == null ? new Dictionary<string, object>() : JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(d, (JsonSerializerOptions?)null), (JsonSerializerOptions?)null)!);

        // Uses the same JSON round trip and comparer as Features. Because the values are typed
        // object, System.Text.Json reads them back as JsonElement rather than their first types,
        // so code reading this dictionary after a load must unwrap JsonElement; key order changes
        // the serialized text and therefore equality.
        builder.Property(l => l.Metadata)
            .HasConversion(
                v => JsonSerializer.Serialize(v, (JsonSerializerOptions?)null),
                v => JsonSerializer.Deserialize<Dictionary<string, object>>(v, (JsonSerializerOptions?)null)!)
            .Metadata.SetValueComparer(metadataComparer);

        // Configure TrackPlan as text field for ASCII track layout plan
        builder.Property(l => l.TrackPlan)
            .HasMaxLength(4000);

        // Configure PrimaryEra as enum to int
        builder.Property(l => l.PrimaryEra)
            .HasConversion<int?>()
            .HasColumnName("PrimaryEra");

        // Configure IsFreelanced
        builder.Property(l => l.IsFreelanced)
            .IsRequired()
            .HasDefaultValue(false)
            .HasColumnName("IsFreelanced");

        // Configure IntegrationMode as enum to string
        // Handle legacy "PaperOps" values by mapping them to AirGapped
        builder.Property(l => l.IntegrationMode)
            .IsRequired()
            .HasConversion(
                v => v == OperationsIntegrationMode.AirGapped ? "AirGapped" : v.ToString(),
                s => (s == "AirGapped" || s == "PaperOps") ? OperationsIntegrationMode.AirGapped : Enum.Parse<OperationsIntegrationMode>(s))
            .HasMaxLength(50)
            .HasDefaultValue(OperationsIntegrationMode.AirGapped);

        // Plain text of up to 50 characters with a database default; nothing here limits it to a
        // fixed set of policy names.
        builder.Property(l => l.SessionThemePolicy)
            .IsRequired()
            .HasMaxLength(50)
            .HasDefaultValue("era-appropriate");

        builder.Property(l => l.DefaultEraTheme)
            .HasMaxLength(50);

        // Unlike the other flags in this configuration, which default to false, this one defaults
        // to true.
        builder.Property(l => l.AllowOperatorThemeOverride)
            .IsRequired()
            .HasDefaultValue(true);

        // Configure ShareDescription
        builder.Property(l => l.ShareDescription)
            .HasMaxLength(2000);

        // Configure Fork fields
        builder.Property(l => l.ForkCount)
            .IsRequired()
            .HasDefaultValue(0);

        builder.Property(l => l.IsFeatured)
            .IsRequired()
            .HasDefaultValue(false);

        builder.Property(l => l.CtcBreakPointNodeId);

        builder.Property(l => l.FreelanceLocationLabel)
            .HasMaxLength(200);

        // Configure LocationPopulationCenterId index
        builder.HasIndex(l => l.LocationPopulationCenterId)
            .HasFilter("[DeletedAt] IS NULL AND [LocationPopulationCenterId] IS NOT NULL");

        // Filtered index on PrototypeCarrierId so layouts without a prototype
        // carrier don't occupy an index slot.
        builder.HasIndex(l => l.PrototypeCarrierId)
            .HasFilter("[DeletedAt] IS NULL AND [PrototypeCarrierId] IS NOT NULL");

        // Configure NodeTier as enum to string
        builder.Property(e => e.NodeTier)
            .HasConversion<string>()
            .HasMaxLength(20);

        // Configure GraphVersion
        builder.Property(e => e.GraphVersion)
            .IsRequired()
            .HasDefaultValue(0L);

        // Configure self-referencing Fork relationship
        builder.HasOne<Layout>()
            .WithMany()
            .HasForeignKey(l => l.ForkSourceId)
            .OnDelete(DeleteBehavior.NoAction);

        // Indexes
        builder.HasIndex(l => l.OrganizationId);
        // Status holds enum names as text, so this index sorts and matches on those strings.
        builder.HasIndex(l => l.Status);

        // Relationships
        builder.HasOne<Organization>(l => l.Organization)
            .WithMany(o => o.Layouts)
            .HasForeignKey(l => l.OrganizationId)
            .OnDelete(DeleteBehavior.Restrict); // Prevent cascade delete
    }
}
