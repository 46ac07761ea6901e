/*
 * Maps throttle sessions, the live speed, direction and function state held for one rolling stock
 * item within an organization. The type sets its own key instead of using the shared base mapping
 * and has no query filter, so soft-deleted sessions are still returned by queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class ThrottleSessionConfiguration : IEntityTypeConfiguration<ThrottleSession>
{
    public void Configure(EntityTypeBuilder<ThrottleSession> builder)
    {
        builder.ToTable("ThrottleSessions");
        
        builder.HasKey(x => x.Id);
        
        builder.Property(x => x.PublicId)
            .IsRequired()
            .HasMaxLength(26);
            
        builder.Property(x => x.OrganizationId)
            .IsRequired();
            
        builder.Property(x => x.RollingStockId)
            .IsRequired();
            
        builder.Property(x => x.CurrentSpeed);
        builder.Property(x => x.CurrentDirection)
            .HasMaxLength(10);
            
        builder.Property(x => x.CurrentFunctionStates);
        
        builder.Property(x => x.ThrottleAcquiredBy)
            .HasMaxLength(200);
        
        // Unique index: one session per rolling stock per org (filter to exclude soft-deleted)
        builder.HasIndex(x => new { x.RollingStockId, x.OrganizationId })
            .IsUnique()
            .HasFilter("[DeletedAt] IS NULL");
        
        // Restrict blocks deleting rolling stock while any session row points to it, soft-deleted
        // or not, because the foreign key ignores DeletedAt.
        builder.HasOne(x => x.RollingStock)
            .WithMany()
            .HasForeignKey(x => x.RollingStockId)
            .OnDelete(DeleteBehavior.Restrict);
    }
}
