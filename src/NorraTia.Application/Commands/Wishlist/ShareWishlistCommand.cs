/*
 * Switches a wishlist in the given organization between public sharing and private. Going public
 * requires at least one non-deleted item. It then reuses the existing share slug or generates a
 * new random one, applies the claiming and visibility options, saves, and returns the slug with a
 * relative share URL. Going private only saves and returns success, with no slug.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

public class ShareWishlistCommand : ICommand<ShareWishlistResult>
{
    public Guid WishlistId { get; set; }
    public Guid OrganizationId { get; set; }
    public bool IsPublic { get; set; }
    public bool AllowClaiming { get; set; }
    /// <summary>
    /// ShowPrices defaults to true when the caller leaves it unset, unlike the other sharing flags.
    /// </summary>
    public bool ShowPrices { get; set; } = true;
    public bool ShowPurchased { get; set; }
}

public class ShareWishlistResult
{
    public bool Success { get; set; }
    public string? ShareSlug { get; set; }
    public string? ShareUrl { get; set; }
    public string? ErrorMessage { get; set; }
}

public class ShareWishlistCommandHandler : ICommandHandler<ShareWishlistCommand, ShareWishlistResult>
{
    private readonly IApplicationDbContext _context;

    public ShareWishlistCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<ShareWishlistResult> HandleAsync(ShareWishlistCommand command, CancellationToken cancellationToken = default)
    {
        var wishlist = await _context.Wishlists
            .FirstOrDefaultAsync(w => w.Id == command.WishlistId &&
                                      w.OrganizationId == command.OrganizationId &&
                                      w.DeletedAt == null, cancellationToken);

        if (wishlist == null)
        {
            return new ShareWishlistResult
            {
                Success = false,
                ErrorMessage = "Wishlist not found"
            };
        }

        if (command.IsPublic)
        {
            // The empty-list check applies only when going public. Switching to private succeeds
            // whatever the item count.
            var itemCount = await _context.WishlistItems
                .CountAsync(i => i.WishlistId == command.WishlistId && i.DeletedAt == null, cancellationToken);

            if (itemCount == 0)
            {
                return new ShareWishlistResult
                {
                    Success = false,
                    ErrorMessage = "Cannot share an empty wishlist. Please add at least one item first."
                };
            }

            // Reusing an existing slug keeps previously handed-out links pointing at the same
            // wishlist across repeated publish calls. A null, empty or whitespace slug triggers
            // generation of a new one.
            if (string.IsNullOrWhiteSpace(wishlist.ShareSlug))
            {
                var slug = await GenerateUniqueShareSlugAsync(cancellationToken);
                wishlist.MakePublic(slug);
            }
            else
            {
                wishlist.MakePublic(wishlist.ShareSlug);
            }

            // The claiming, price and purchased-item options are applied only on the public path.
            wishlist.ConfigureSharing(command.AllowClaiming, command.ShowPrices, command.ShowPurchased);
            await _context.SaveChangesAsync(cancellationToken);

            return new ShareWishlistResult
            {
                Success = true,
                ShareSlug = wishlist.ShareSlug,
                ShareUrl = $"/wishlist/share/{wishlist.ShareSlug}"
            };
        }
        else
        {
            wishlist.MakePrivate();
            await _context.SaveChangesAsync(cancellationToken);

            return new ShareWishlistResult
            {
                Success = true
            };
        }
    }

    /// <summary>
    /// Builds an 8-character slug by drawing each character independently from a 36-symbol alphabet
    /// with the cryptographic random number generator, giving 36^8 (about 2.8 trillion)
    /// possibilities. It retries until no non-deleted wishlist already uses the slug.
    /// </summary>
    private async Task<string> GenerateUniqueShareSlugAsync(CancellationToken cancellationToken)
    {
        string slug;
        do
        {
            slug = new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyz0123456789", 8)
                .Select(s => s[RandomNumberGenerator.GetInt32(s.Length)]).ToArray());

            // Only non-deleted wishlists are checked, so a slug still stored on a soft-deleted
            // wishlist can be issued again.
            var exists = await _context.Wishlists.AnyAsync(w => w.ShareSlug == slug && w.DeletedAt == null, cancellationToken);
            if (!exists) break;
        } while (true);

        return slug;
    }
}
