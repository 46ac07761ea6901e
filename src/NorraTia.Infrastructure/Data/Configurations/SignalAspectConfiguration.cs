/*
 * Maps signal aspect rows to the SignalAspects table in the model's default schema, with size
 * limits, database defaults and filtered indexes keyed on the signaling system.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

/// <summary>
/// Configuration EF Core de <see cref="PrototypeSignalAspect"/>.
/// </summary>
public class SignalAspectConfiguration : BaseEntityConfiguration<PrototypeSignalAspect>
{
    public override void Configure(EntityTypeBuilder<PrototypeSignalAspect> builder)
    {
        base.Configure(builder);

        builder.ToTable("SignalAspects");

        builder.Property(a => a.SignalingSystemId).IsRequired();
        builder.Property(a => a.Code).IsRequired().HasMaxLength(20);
        builder.Property(a => a.Name).IsRequired().HasMaxLength(200);
        builder.Property(a => a.NameLocalized).HasMaxLength(200);
        builder.Property(a => a.RuleNumber).HasMaxLength(50);
        builder.Property(a => a.Description).HasColumnType("nvarchar(max)");
        builder.Property(a => a.SpeedCode).HasMaxLength(50);
        // With a default of false, an unset flag and an explicit false both store false; the same
        // holds for IsFlashing and the zero defaults on SortOrder and Restrictiveness.
        builder.Property(a => a.IsAbsolute).IsRequired().HasDefaultValue(false);
        builder.Property(a => a.IsFlashing).IsRequired().HasDefaultValue(false);
        builder.Property(a => a.LampConfiguration).HasColumnType("nvarchar(max)");
        builder.Property(a => a.AsciiDiagram).HasColumnType("nvarchar(max)");
        builder.Property(a => a.SortOrder).IsRequired().HasDefaultValue(0);
        builder.Property(a => a.Restrictiveness).IsRequired().HasDefaultValue(0);

        // Each code is unique within one signaling system among rows whose DeletedAt is null; the
        // same code may exist in another system or on soft-deleted rows.
        builder.HasIndex(a => new { a.SignalingSystemId, a.Code })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");

        builder.HasIndex(a => a.SignalingSystemId)
            .HasFilter("[DeletedAt] IS NULL");
    }
}
