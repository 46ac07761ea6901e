/*
 * Configures how Entity Framework Core maps the RollingStock entity to the RollingStocks table,
 * starting from the shared base entity configuration. Scalar properties get length caps, decimal
 * precision and required flags. Enums are stored either as their names or as ints, and Type,
 * Condition, Status and IntroducedEra are required. CustomFields, VisionResults and Tags are each
 * written as one JSON text column, with value comparers that serialize both sides so change
 * tracking compares contents rather than references. Category, SubType and Organization foreign
 * keys restrict deletes, items can point to a parent item, and indexes plus two check constraints
 * complete the mapping.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;
using NorraTia.Domain.ValueObjects;
using NorraTia.Infrastructure.Json;

namespace NorraTia.Infrastructure.Data.Configurations
{
    /// <summary>
    /// Holds no state; all mapping happens in the single Configure override below.
    /// </summary>
    public class RollingStockConfiguration : BaseEntityConfiguration<RollingStock>
    {
        /// <summary>
        /// Every call adds to the same builder, so where one property is configured twice for the
        /// same facet, the later setting replaces the earlier one.
        /// </summary>
        public override void Configure(EntityTypeBuilder<RollingStock> builder)
        {
            // Runs the base mapping first so the settings below are applied on top of it and take
            // precedence where both touch the same property.
            base.Configure(builder);

            // Sets the table name explicitly instead of relying on the convention. The later
            // ToTable calls only add check constraints and keep this name.
            builder.ToTable("RollingStocks");

            // Tenant Context
            builder.Property(rs => rs.OrganizationId).IsRequired();

            // Type classification (simplified)
            builder.Property(rs => rs.Type)
                .IsRequired()
                .HasConversion<string>();
            // CategoryId has no IsRequired call, so whether its column allows null follows the
            // property's CLR type; the same holds for SubTypeId.
            builder.Property(rs => rs.CategoryId);
            builder.Property(rs => rs.SubTypeId);
            // The override texts are capped at 100 characters, shorter than the 255 used for most
            // text columns here.
            builder.Property(rs => rs.TypeOverride).HasMaxLength(100);
            builder.Property(rs => rs.SubTypeOverride).HasMaxLength(100);

            // Classification references (no cascade — reference data stays)
            builder.HasOne(rs => rs.Category)
                .WithMany()
                .HasForeignKey(rs => rs.CategoryId)
                .OnDelete(DeleteBehavior.Restrict);
            // WithMany() with no argument means SubType has no collection pointing back to rolling
            // stock. Restrict makes deleting a SubType that is still referenced fail rather than
            // change these rows.
            builder.HasOne(rs => rs.SubType)
                .WithMany()
                .HasForeignKey(rs => rs.SubTypeId)
                .OnDelete(DeleteBehavior.Restrict);

            // Identification System
            builder.Property(rs => rs.IdentificationSystem)
                .IsRequired()
                .HasConversion<string>()
                .HasMaxLength(255);

            // Core Information
            builder.Property(rs => rs.Name)
                .IsRequired()
                .HasMaxLength(255);
                
            // ReportingMark is optional while RoadName below is required, so an item can be saved
            // with a road name alone.
            builder.Property(rs => rs.ReportingMark)
                .HasMaxLength(255);
                
            builder.Property(rs => rs.RoadName)
                .IsRequired()
                .HasMaxLength(255);

            builder.Property(rs => rs.RoadNumber)
                .HasMaxLength(255);
                
            builder.Property(rs => rs.ModelNumber)
                .HasMaxLength(255);

            builder.Property(rs => rs.Manufacturer)
                .HasMaxLength(255);
                
            // No precision or conversion is set, so YearManufactured uses the provider's default
            // mapping for its CLR type.
            builder.Property(rs => rs.YearManufactured);

            builder.Property(rs => rs.Scale)
                .HasMaxLength(255);
                
            builder.Property(rs => rs.Era)
                .HasMaxLength(255);
                
            // The sentinel is -1, so an IntroducedEra equal to the enum's zero value is still
            // written on INSERT, and the database default of Modern applies only when it is -1. The value is
            // stored as an int, so renumbering RailroadEra members changes the meaning of existing
            // rows.
            builder.Property(rs => rs.IntroducedEra)
                .IsRequired()
                .HasConversion<int>()
                .HasDefaultValue(RailroadEra.Modern)
                .HasSentinel((RailroadEra)(-1));

            // Unlike IntroducedEra, RetiredEra has no IsRequired, default or sentinel, so the
            // database never fills it in and its nullability follows the CLR type.
            builder.Property(rs => rs.RetiredEra)
                .HasConversion<int>();

            // Specifications
            builder.Property(rs => rs.Length).HasPrecision(18, 4);
            // Precision 18 with scale 4 allows up to 14 digits before the point and four after it;
            // for example, 12.3456 fits but a fifth decimal place does not.
            builder.Property(rs => rs.Width).HasPrecision(18, 4);
            builder.Property(rs => rs.Height).HasPrecision(18, 4);
            builder.Property(rs => rs.Weight).HasPrecision(18, 4);
            // Money columns use (10,2), allowing at most 99,999,999.99 with two decimal places,
            // the same as the purchase, current and insurance values below.
            builder.Property(rs => rs.MsrpOriginal).HasPrecision(10, 2);

            // Precision 5 with scale 2 allows values up to 999.99.
            builder.Property(rs => rs.WheelDiameter).HasPrecision(5, 2);
            builder.Property(rs => rs.Color).HasMaxLength(255);

            // Region-specific fields
            builder.Property(rs => rs.EuropeanVehicleNumber).HasMaxLength(255);
            // Each region-specific identifier is an independent text column limited to 255
            // characters; nothing here ties a field to the country or system it names.
            builder.Property(rs => rs.VehicleKeeperMarking).HasMaxLength(255);
            builder.Property(rs => rs.CountryCode).HasMaxLength(255);
            builder.Property(rs => rs.InteroperabilityCode).HasMaxLength(255);
            builder.Property(rs => rs.ChineseTypePrefix).HasMaxLength(255);
            builder.Property(rs => rs.ChineseSerialNumber).HasMaxLength(255);
            builder.Property(rs => rs.ChineseTypeName).HasMaxLength(255);
            builder.Property(rs => rs.JapaneseClassCode).HasMaxLength(255);
            builder.Property(rs => rs.JapaneseSeriesNumber).HasMaxLength(255);
            builder.Property(rs => rs.JapaneseUnitNumber).HasMaxLength(255);
            builder.Property(rs => rs.IndianZonalCode).HasMaxLength(255);
            builder.Property(rs => rs.IndianHindiAbbreviation).HasMaxLength(255);
            builder.Property(rs => rs.IndianSerialNumber).HasMaxLength(255);
            builder.Property(rs => rs.OsjdCode).HasMaxLength(255);
            builder.Property(rs => rs.AustralianOperatorCode).HasMaxLength(255);
            builder.Property(rs => rs.AustralianClassNumber).HasMaxLength(255);
            builder.Property(rs => rs.UrvisIdentifier).HasMaxLength(255);
            builder.Property(rs => rs.CustomIdentifier).HasMaxLength(255);

            // Condition and Status
            builder.Property(rs => rs.Condition)
                .IsRequired()
                .HasConversion<string>();
                
            // Status is stored as the enum member's name, so renaming a member breaks existing
            // rows while renumbering does not. As with IntroducedEra, the -1 sentinel lets the
            // zero member be written on INSERT, and the Available default applies only when the
            // value is -1.
            builder.Property(rs => rs.Status)
                .IsRequired()
                .HasConversion<string>()
                .HasMaxLength(255)
                .HasDefaultValue(RollingStockStatus.Available)
                .HasSentinel((RollingStockStatus)(-1));

            // Ownership and Value
            builder.Property(rs => rs.PurchasePrice).HasPrecision(10, 2);
            builder.Property(rs => rs.CurrentValue).HasPrecision(10, 2);
            // InsuranceValue shares this precision but has no check constraint; only PurchasePrice
            // and CurrentValue are held to zero or above at the end of this method.
            builder.Property(rs => rs.InsuranceValue).HasPrecision(10, 2);

            // Metadata
            builder.Property(rs => rs.VisionConfidence).HasPrecision(5, 2);
            // Confidence values fit (5,2): at most 999.99 with two decimal places, for example
            // 87.25.
            builder.Property(rs => rs.PrototypeMatchConfidence).HasPrecision(5, 2);
            builder.Property(rs => rs.Notes).HasMaxLength(2000);
            
            // JMRI Integration
            builder.Property(rs => rs.JmriId).HasMaxLength(255);
            builder.Property(rs => rs.JmriRosterGroup).HasMaxLength(255);
            // IsRequired(false) keeps the timestamp column nullable; EF Core rejects this while
            // building the model if the property's type cannot hold null.
            builder.Property(rs => rs.LastSyncedWithJmri).IsRequired(false);
            
            // iTrainOnline Integration
            builder.Property(rs => rs.ITrainId).HasMaxLength(255);
            // The XML payload gets an explicit nvarchar(max) column type, so unlike the other text
            // fields here it has no length cap.
            builder.Property(rs => rs.ITrainXmlData).HasColumnType("nvarchar(max)").IsRequired(false);
            builder.Property(rs => rs.LastSyncedWithITrain).IsRequired(false);
            
            // Add/Edit Mode Properties
            builder.Property(rs => rs.IsDuplicate).IsRequired();
            // IsDuplicate and IsActive are required, so each row stores an explicit value for both
            // flags.
            builder.Property(rs => rs.IsActive).IsRequired();
            // ParentItemId is indexed and drives the self-reference below, which has no navigation
            // on either end. With NoAction, EF neither cascades nor nulls children when a parent
            // is deleted, and the outcome is left to the database's foreign key check.
            builder.Property(rs => rs.ParentItemId).IsRequired(false);
            
            // Index for parent item lookups (for ParentItem.ChildItems navigation)
            builder.HasIndex(rs => rs.ParentItemId);
            
            // Self-referencing relationship
            builder.HasOne<RollingStock>()
                .WithMany()
                .HasForeignKey(rs => rs.ParentItemId)
                .OnDelete(DeleteBehavior.NoAction);

            // Custom Fields (JSONB dictionary)
            builder.Property(rs => rs.CustomFields)
                .HasConversion(
                    v => System.Text.Json.JsonSerializer.Serialize(v, CustomFieldsJson.Options),
                    v => string.IsNullOrWhiteSpace(v)
                        ? new Dictionary<string, object>()
                        : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(v, CustomFieldsJson.Options)!)
                .IsRequired(false)
                .Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<Dictionary<string, object>>(
                    (d1, d2) => System.Text.Json.JsonSerializer.Serialize(d1, CustomFieldsJson.Options) == System.Text.Json.JsonSerializer.Serialize(d2, CustomFieldsJson.Options),
                    d => System.Text.Json.JsonSerializer.Serialize(d, CustomFieldsJson.Options).GetHashCode(),
                    d => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(
                        System.Text.Json.JsonSerializer.Serialize(d, CustomFieldsJson.Options),
                        CustomFieldsJson.Options)!));

            // Vision Results (keep as JSON for flexibility)
            builder.Property(rs => rs.VisionResults)
                .HasConversion(
                    v => v == null ? null : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => string.IsNullOrWhiteSpace(v) ? null : System.Text.Json.JsonSerializer.Deserialize<VisionAnalysisResult>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<VisionAnalysisResult>(
                    (v1, v2) => System.Text.Json.JsonSerializer.Serialize(v1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(v2, (System.Text.Json.JsonSerializerOptions?)null),
                    v => v == null ? 0 : System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    v => v == null ? null : System.Text.Json.JsonSerializer.Deserialize<VisionAnalysisResult>(System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)));

            // Tags (keep as JSON with ValueComparer so EF change-tracking
            // can compare the list contents instead of reference identity —
            // without this the MapDbSet remove/add of an unchanged tag list
            // looked no-op and new tags never persisted).
            builder.Property(rs => rs.Tags)
                .HasConversion(
                    v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                    v => string.IsNullOrWhiteSpace(v) ? new List<string>() : System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null))
                .Metadata.SetValueComparer(new Microsoft.EntityFrameworkCore.ChangeTracking.ValueComparer<List<string>>(
                    (l1, l2) => System.Text.Json.JsonSerializer.Serialize(l1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(l2, (System.Text.Json.JsonSerializerOptions?)null),
                    l => l == null ? 0 : System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    l => l == null ? new List<string>() : System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)!));

            // Computed / transient properties
            builder.Ignore(rs => rs.ActiveListing);

            // QR Code
            builder.Property(rs => rs.QrCodeId).HasMaxLength(255);
            // QrCodeUrl allows 500 characters, twice the usual cap for text columns here.
            builder.Property(rs => rs.QrCodeUrl).HasMaxLength(500);
            builder.Property(rs => rs.IsPublicQr).IsRequired();

            // Indexes
            builder.HasIndex(rs => rs.OrganizationId);
            // Type is stored as text, so this index matches and orders rows by enum name rather
            // than by number.
            builder.HasIndex(rs => rs.Type);
            // The composite index leads with RoadName, so it also serves lookups on RoadName alone
            // but not on RoadNumber alone.
            builder.HasIndex(rs => new { rs.RoadName, rs.RoadNumber });
            builder.HasIndex(rs => rs.ReportingMark);
            builder.HasIndex(rs => rs.JmriId);
            builder.HasIndex(rs => rs.ITrainId);
            builder.HasIndex(rs => rs.Condition);
            // LocationId is only indexed; no relationship is configured for it in this method, so
            // the database does not check that it refers to an existing location.
            builder.HasIndex(rs => rs.LocationId);
            // Unique with this filter means a second row with the same QrCodeId is rejected, while
            // any number of rows may have no QR code.
            builder.HasIndex(rs => rs.QrCodeId).IsUnique()
                .HasFilter("\"QrCodeId\" IS NOT NULL"); // Filtered index for unique values

            // Relationships - Organization
            builder.HasOne(rs => rs.Organization)
                .WithMany(org => org.Inventory)
                .HasForeignKey(rs => rs.OrganizationId)
                .OnDelete(DeleteBehavior.Restrict);

            // Note: Location relationship is handled through OrganizationLocation pattern
            // Location is stored as LocationId but the relationship to OrganizationLocation
            // is handled in application logic rather than EF Core for agnosticism

            // Check constraints
            builder.ToTable(t => t.HasCheckConstraint(
                "CK_RollingStock_PurchasePrice",
                "\"PurchasePrice\" >= 0"));
                
            // Each ToTable call adds its constraint to the same table. A null price passes,
            // because a comparison with null is unknown rather than false, and a check constraint
            // rejects a row only when it evaluates to false.
            builder.ToTable(t => t.HasCheckConstraint(
                "CK_RollingStock_CurrentValue",
                "\"CurrentValue\" >= 0"));
        }
    }
}
