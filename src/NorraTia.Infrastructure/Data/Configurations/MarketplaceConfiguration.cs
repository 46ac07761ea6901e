/*
 * Entity Framework Core mappings for marketplace listings and marketplace notifications. The
 * listing mapping applies the shared base configuration first, then adds its table, required
 * relationships, string-stored enums, JSON-text columns with snapshot comparers, an owned shipping
 * block, indexes and child collections. The notification mapping stands alone and declares its own
 * key, so it shares nothing with the base class.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Data.Configurations
{
    public class MarketplaceListingConfiguration : BaseEntityConfiguration<MarketplaceListing>
    {
        public override void Configure(EntityTypeBuilder<MarketplaceListing> builder)
        {
            // Runs first so the shared settings are already applied; any property configured again
            // below takes the later fluent setting.
            base.Configure(builder);
            
            builder.ToTable("MarketplaceListings");
            
            // Organization relationship
            builder.Property(ml => ml.OrganizationId)
                   .IsRequired();
            
            // WithMany() leaves Organization without a back-collection, and Restrict makes
            // deleting an organization that still has listings fail instead of removing them.
            builder.HasOne(ml => ml.Organization)
                   .WithMany()
                   .HasForeignKey(ml => ml.OrganizationId)
                   .OnDelete(DeleteBehavior.Restrict);
            
            // RollingStock relationship
            builder.Property(ml => ml.RollingStockId)
                   .IsRequired();
            
            builder.HasOne(ml => ml.RollingStock)
                   .WithMany()
                   .HasForeignKey(ml => ml.RollingStockId)
                   .OnDelete(DeleteBehavior.Restrict);
            
            // Basic listing details
            builder.Property(ml => ml.Title)
                   .IsRequired()
                   .HasMaxLength(255);
                   
            builder.Property(ml => ml.Description)
                   .IsRequired()
                   .HasMaxLength(2000);
            
            builder.Property(ml => ml.SellerId)
                   .IsRequired();
            
            // Pricing
            builder.Property(ml => ml.AskingPriceCents)
                   .IsRequired();
            
            // HasSentinel(false) marks false as the "not set" value: an inserted listing with
            // false is left out of the INSERT, so the column default (also false) is used.
            builder.Property(ml => ml.PriceNegotiable)
                   .IsRequired()
                   .HasDefaultValue(false)
                   .HasSentinel(false);
            
            // Type and Status enums
            builder.Property(ml => ml.Type)
                   .IsRequired()
                   .HasConversion<string>();
                   
            // Enum members are stored by name, so renaming a member changes the stored text and
            // older rows no longer convert.
            builder.Property(ml => ml.Status)
                   .IsRequired()
                   .HasConversion<string>();
            
            // Dates and timestamps
            builder.Property(ml => ml.ActiveFrom);
            builder.Property(ml => ml.ExpiresAt);
            builder.Property(ml => ml.SoldAt);
            
            // Sale details
            builder.Property(ml => ml.SalePriceCents);
            builder.Property(ml => ml.BuyerId);
            
            // Holds a Stripe payment intent identifier, capped at 100 characters.
            builder.Property(ml => ml.StripePaymentIntentId)
                   .HasMaxLength(100);

            // Counters with sentinel values
            builder.Property(ml => ml.ViewCount)
                   .IsRequired()
                   .HasDefaultValue(0)
                   .HasSentinel(-1);
                   
            // With sentinel -1, a count of 0 is written explicitly; only a value of -1 is left
            // out, so the database default 0 applies. For example, WatcherCount = -1 on insert is
            // stored as 0.
            builder.Property(ml => ml.WatcherCount)
                   .IsRequired()
                   .HasDefaultValue(0)
                   .HasSentinel(-1);
                   
            builder.Property(ml => ml.IsFeatured)
                   .IsRequired()
                   .HasDefaultValue(false)
                   .HasSentinel(false);
            
            // Tags - JSON storage
            var tagsComparer = new ValueComparer<List<string>>(
                (l1, l2) => System.Text.Json.JsonSerializer.Serialize(l1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(l2, (System.Text.Json.JsonSerializerOptions?)null),
                l => l == null ? 0 : System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                l => l == null ? new List<string>() : System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)!
            );
            
            // The comparer above judges change by serialized JSON, so ["a","b"] and ["b","a"]
            // count as different. Its snapshot is a deep copy through a JSON round-trip, so an
            // in-place Add is still detected on save. On read, a stored "null" becomes an empty
            // list.
            builder.Property(ml => ml.Tags)
                   .HasConversion(
                       v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                       v => System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null) ?? new List<string>()
                   )
                   .Metadata.SetValueComparer(tagsComparer);
            
            // ShippingOptions - JSON storage
            builder.OwnsOne(ml => ml.ShippingOptions, shipping =>
            {
                // Owned properties map to columns of the MarketplaceListings table, since no
                // separate table or ToJson call is given.
                shipping.Property(s => s.ShippingAvailable).IsRequired();
                shipping.Property(s => s.LocalPickupAvailable).IsRequired();
                shipping.Property(s => s.DomesticShippingCents);
                shipping.Property(s => s.InternationalShippingCents);
                shipping.Property(s => s.ShippingNotes).HasMaxLength(500);
                
                var shipsToCountriesComparer = new ValueComparer<List<string>>(
                    (l1, l2) => System.Text.Json.JsonSerializer.Serialize(l1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(l2, (System.Text.Json.JsonSerializerOptions?)null),
                    l => l == null ? 0 : System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                    l => l == null ? new List<string>() : System.Text.Json.JsonSerializer.Deserialize<List<string>>(System.Text.Json.JsonSerializer.Serialize(l, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)!
                );
                
                // Unlike Tags, the read converter has no empty-list fallback, so a stored "null"
                // comes back as null.
                shipping.Property(s => s.ShipsToCountries)
                        .HasConversion(
                            v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                            v => System.Text.Json.JsonSerializer.Deserialize<List<string>>(v, (System.Text.Json.JsonSerializerOptions?)null)
                        )
                        .Metadata.SetValueComparer(shipsToCountriesComparer);
            });
            
            // Metadata - JSON storage for extensibility
            var metadataComparer = new ValueComparer<Dictionary<string, object>>(
                (d1, d2) => System.Text.Json.JsonSerializer.Serialize(d1, (System.Text.Json.JsonSerializerOptions?)null) == System.Text.Json.JsonSerializer.Serialize(d2, (System.Text.Json.JsonSerializerOptions?)null),
                d => d == null ? 0 : System.Text.Json.JsonSerializer.Serialize(d, (System.Text.Json.JsonSerializerOptions?)null).GetHashCode(),
                d => d == null ? new Dictionary<string, object>() : System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(System.Text.Json.JsonSerializer.Serialize(d, (System.Text.Json.JsonSerializerOptions?)null), (System.Text.Json.JsonSerializerOptions?)null)!
            );
            
            // With System.Text.Json, the object values come back as JsonElement rather than their
            // original types. Because equality uses the serialized text, the same entries in a
            // different key order count as a change.
            builder.Property(ml => ml.Metadata)
                   .HasConversion(
                       v => System.Text.Json.JsonSerializer.Serialize(v, (System.Text.Json.JsonSerializerOptions?)null),
                       v => System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object>>(v, (System.Text.Json.JsonSerializerOptions?)null)
                   )
                   .Metadata.SetValueComparer(metadataComparer);
            
            // Indexes for performance
            builder.HasIndex(ml => ml.OrganizationId);
            builder.HasIndex(ml => ml.RollingStockId);
            builder.HasIndex(ml => ml.Status);
            builder.HasIndex(ml => ml.SellerId);
            builder.HasIndex(ml => ml.AskingPriceCents);
            // The composite index serves queries that filter on Status and then range over or sort
            // by ActiveFrom; Status must lead the predicate for it to be used.
            builder.HasIndex(ml => new { ml.Status, ml.ActiveFrom });
            
            // Navigation properties
            builder.HasMany(ml => ml.Offers)
                   .WithOne(mo => mo.Listing)
                   .HasForeignKey(mo => mo.ListingId)
                   .OnDelete(DeleteBehavior.Restrict);
            // Photos link through EntityId to the listing's Id with no back-navigation; deleting a
            // listing cascades to its photos. Offers use Restrict, so a listing that still has
            // offers cannot be deleted.
            builder.HasMany(ml => ml.Photos)
                   .WithOne()
                   .HasForeignKey(p => p.EntityId)
                   .HasPrincipalKey(ml => ml.Id)
                   .OnDelete(DeleteBehavior.Cascade);
        }
    }
    
    /// <summary>
    /// Does not derive from BaseEntityConfiguration, so it declares the key itself. UserId and
    /// CreatedAt get no settings here beyond their indexes.
    /// </summary>
    public class MarketplaceNotificationConfiguration : IEntityTypeConfiguration<MarketplaceNotification>
    {
        public void Configure(EntityTypeBuilder<MarketplaceNotification> builder)
        {
            builder.ToTable("MarketplaceNotifications");
            
            builder.HasKey(mn => mn.Id);
            
            builder.Property(mn => mn.Type)
                   .IsRequired()
                   .HasMaxLength(50);
            
            builder.Property(mn => mn.Title)
                   .IsRequired()
                   .HasMaxLength(200);
            
            builder.Property(mn => mn.Message)
                   .IsRequired()
                   .HasMaxLength(1000);
            
            // With no sentinel given, the CLR default false is treated as unset, so a new unread
            // notification takes the database default.
            builder.Property(mn => mn.IsRead)
                   .IsRequired()
                   .HasDefaultValue(false);
            
            // Read time is optional; whether it must agree with IsRead is not enforced here.
            builder.Property(mn => mn.ReadAt);
            
            // Indexes
            builder.HasIndex(mn => mn.UserId);
            // Separate single-column indexes on UserId, IsRead and CreatedAt; a query on both user
            // and read state can use only one of them directly.
            builder.HasIndex(mn => mn.IsRead);
            builder.HasIndex(mn => mn.CreatedAt);
        }
    }
}
