/*
 * Maps operator pins to the OperatorPins table. Each pin is tied to a required organization and
 * layout, with optional text of up to 1000 characters and a required color enum stored as its
 * name.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core entity configuration for <see cref="OperatorPin"/>.
/// Table: <c>OperatorPins</c>.
/// </summary>
public class OperatorPinConfiguration : BaseEntityConfiguration<OperatorPin>
{
    public override void Configure(EntityTypeBuilder<OperatorPin> builder)
    {
        base.Configure(builder);

        builder.ToTable("OperatorPins");

        builder.Property(p => p.OrganizationId)
            .IsRequired();

        builder.Property(p => p.LayoutId)
            .IsRequired();

        builder.Property(p => p.Text)
            .HasMaxLength(1000);

        builder.Property(p => p.Color)
            .IsRequired()
            .HasConversion<string>()
            .HasMaxLength(50);

        builder.HasIndex(p => p.OrganizationId)
            .HasDatabaseName("IX_OperatorPins_OrganizationId");

        // The organization index covers every row, while this layout index holds only rows whose
        // DeletedAt is null, so soft-deleted pins stay out of it.
        builder.HasIndex(p => p.LayoutId)
            .HasFilter($"[{nameof(OperatorPin.DeletedAt)}] IS NULL")
            .HasDatabaseName("IX_OperatorPins_LayoutId");
    }
}
