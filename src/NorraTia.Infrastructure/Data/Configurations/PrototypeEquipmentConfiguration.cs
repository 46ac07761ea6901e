/*
 * Maps PrototypeEquipment to its table, storing the identification system as text and OCR
 * confidence as a four-decimal number.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations;

public class PrototypeEquipmentConfiguration : IEntityTypeConfiguration<PrototypeEquipment>
{
    public void Configure(EntityTypeBuilder<PrototypeEquipment> builder)
    {
        builder.ToTable("PrototypeEquipment");
        
        builder.HasKey(p => p.Id);
        
        // The enum is saved by member name, so renaming a member leaves existing rows unreadable,
        // and every name must fit in 50 characters.
        builder.Property(p => p.IdentificationSystem)
            .HasConversion<string>()
            .HasMaxLength(50);
        
        builder.Property(p => p.OcrConfidence)
            .HasPrecision(5, 4);
    }
}
