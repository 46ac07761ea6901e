/*
 * Carries the replacement values for one wishlist item, identified by Id within OrganizationId,
 * together with a result type whose Success flag and ErrorMessage report the outcome.
 */
using NorraTia.Domain.Enums;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Wishlist;

/// <summary>
/// Command to update a wishlist item
/// </summary>
public class UpdateWishlistItemCommand : ICommand<UpdateWishlistItemResult>
{
    public Guid Id { get; set; }
    public Guid OrganizationId { get; set; }
    /// <summary>
    /// Defaults to empty, which the handler rejects with "Name is required" unless a non-blank name
    /// is set.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Manufacturer { get; set; }
    public string? ModelNumber { get; set; }
    public string? Scale { get; set; }
    public decimal? EstimatedPrice { get; set; }
    public WishlistPriority Priority { get; set; }
    public WishlistStatus Status { get; set; }
    public string? Notes { get; set; }
    public string? ExternalLink { get; set; }
}

/// <summary>
/// Result of updating a wishlist item
/// </summary>
public class UpdateWishlistItemResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
