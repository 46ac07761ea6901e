/*
 * Maps the NotFoundEvent entity to the NotFoundEvents table. It caps the length of each captured
 * request field and adds lookup indexes on path, time and organization. EF Core calls Configure
 * once while building the model, and the limits here become column sizes in migrations.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;

namespace NorraTia.Infrastructure.Data.Configurations;

public class NotFoundEventConfiguration : IEntityTypeConfiguration<NotFoundEvent>
{
    public void Configure(EntityTypeBuilder<NotFoundEvent> builder)
    {
        builder.ToTable("NotFoundEvents");

        builder.HasKey(e => e.Id);
        // Id is filled by the database on insert, so new rows need no key value set beforehand.
        builder.Property(e => e.Id).ValueGeneratedOnAdd();

        builder.Property(e => e.RequestPath).IsRequired().HasMaxLength(2048);
        builder.Property(e => e.QueryString).HasMaxLength(2048);
        // A null HttpMethod is left out of the INSERT, so the column default GET is stored
        // instead.
        builder.Property(e => e.HttpMethod).IsRequired().HasMaxLength(10).HasDefaultValue("GET");
        builder.Property(e => e.Referer).HasMaxLength(2048);
        builder.Property(e => e.UserAgent).HasMaxLength(512);
        builder.Property(e => e.RemoteIpAnonymized).HasMaxLength(64);
        builder.Property(e => e.UserId).HasMaxLength(450);

        builder.Property(e => e.OccurredAt).IsRequired();
        builder.Property(e => e.CreatedAt).IsRequired();
        builder.Property(e => e.CreatedBy).HasMaxLength(256);
        builder.Property(e => e.UpdatedBy).HasMaxLength(256);

        builder.HasIndex(e => e.RequestPath)
            .HasDatabaseName("IX_NotFoundEvents_RequestPath");

        builder.HasIndex(e => e.OccurredAt)
            .HasDatabaseName("IX_NotFoundEvents_OccurredAt");

        // The filter leaves rows with no OrganizationId out of this index.
        builder.HasIndex(e => e.OrganizationId)
            .HasDatabaseName("IX_NotFoundEvents_OrganizationId")
            .HasFilter("[OrganizationId] IS NOT NULL");
    }
}
