using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Data.Configurations;


/// <summary>
/// Base configuration for all entities, setting up common properties like Id, PublicId, and auditing fields.
/// </summary>
public abstract class BaseEntityConfiguration<TEntity> : IEntityTypeConfiguration<TEntity>
    where TEntity : BaseEntity
{
    /// <summary>
    /// Subclasses must call this first so the key, PublicId length and audit columns exist before
    /// they add table-specific settings.
    /// </summary>
    public virtual void Configure(EntityTypeBuilder<TEntity> builder)
    {
        // Primary key
        builder.HasKey(e => e.Id);
        builder.Property(e => e.Id)
            .ValueGeneratedOnAdd();

        // PublicId for external API access
        builder.Property(e => e.PublicId)
            .IsRequired()
            .HasMaxLength(26);

        // Audit fields
        builder.Property(e => e.CreatedAt)
            .IsRequired();

        // Length 450 caps the stored user identifier; values longer than that will not fit the
        // column.
        builder.Property(e => e.CreatedBy)
            .HasMaxLength(450);

        builder.Property(e => e.UpdatedBy)
            .HasMaxLength(450);

        builder.Property(e => e.DeletedBy)
            .HasMaxLength(450);

        // Indexes for common queries
        builder.HasIndex(e => e.CreatedAt);
        builder.HasIndex(e => e.DeletedAt);

        // Ignore computed properties
        builder.Ignore(e => e.IsDeleted);
        // Not columns: IsDeleted is derived from DeletedAt, and DomainEvents is in-memory state
        // that must not be stored.
        builder.Ignore(e => e.DomainEvents);
    }
}
