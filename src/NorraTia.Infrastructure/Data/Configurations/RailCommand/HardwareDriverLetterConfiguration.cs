using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Infrastructure.Data.Configurations.RailCommand;

/// <summary>
/// EF Core configuration for <see cref="HardwareDriverLetter"/>.
/// Plain <see cref="IEntityTypeConfiguration{T}"/> (no base) — lookup table
/// with PK = DriverType, so the BaseEntityConfiguration&lt;T&gt; conventions
/// don't apply.
/// </summary>
public class HardwareDriverLetterConfiguration : IEntityTypeConfiguration<HardwareDriverLetter>
{
    public void Configure(EntityTypeBuilder<HardwareDriverLetter> builder)
    {
        // Unlike the other tables this one names the dbo schema explicitly.
        builder.ToTable("HardwareDriverLetters", "dbo");
        // The driver type string is the natural key, so it has no surrogate id and no soft-delete
        // or audit columns from the base configuration.
        builder.HasKey(e => e.DriverType);

        builder.Property(e => e.DriverType)
               .HasMaxLength(50)
               .IsRequired();

        // A fixed single character; a longer value is rejected by the database on save.
        builder.Property(e => e.DriverLetter)
               .HasColumnType("char(1)")
               .IsRequired();

        builder.Property(e => e.DisplayName)
               .HasMaxLength(64)
               .IsRequired();

        builder.Property(e => e.IsFeedbackBus)
               .IsRequired();

        builder.Property(e => e.SortOrder)
               .IsRequired();

        builder.Property(e => e.CreatedAt)
               .IsRequired();
    }
}
