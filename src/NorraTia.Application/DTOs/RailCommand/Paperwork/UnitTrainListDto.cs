/*
 * A mutable list row for a unit train running between two industries, with car count, optional
 * commodity and an optional block release time.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class UnitTrainListDto
    {
        public Guid Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public Guid OriginIndustryId { get; set; }
        public string OriginIndustryName { get; set; } = string.Empty;
        public Guid DestinationIndustryId { get; set; }
        public string DestinationIndustryName { get; set; } = string.Empty;
        public int CarCount { get; set; }
        public string? Commodity { get; set; }
        public DateTime? BlockReleaseAt { get; set; }
        /// <summary>
        /// Computed and read-only: true exactly when BlockReleaseAt has a value, so null gives
        /// false and any set time gives true.
        /// </summary>
        public bool IsReleased => BlockReleaseAt.HasValue;
    }
}
