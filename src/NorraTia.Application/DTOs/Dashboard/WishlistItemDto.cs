/*
 * Describes one wishlist entry with its manufacturer, optional road name, thumbnail and estimated
 * price, a priority number and when it was added.
 */
using System;

namespace NorraTia.Application.DTOs.Dashboard
{
    public class WishlistItemDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string? RoadName { get; set; }
        public string? ThumbnailUrl { get; set; }
        public decimal? EstimatedPrice { get; set; }
        public int Priority { get; set; }
        public DateTime AddedAt { get; set; }
    }
}
