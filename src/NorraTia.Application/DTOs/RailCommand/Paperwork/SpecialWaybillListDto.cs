/*
 * A mutable list row for a special waybill on one car card, with optional origin, destination and
 * commodity plus issue and completion times.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class SpecialWaybillListDto
    {
        public Guid Id { get; set; }
        public Guid CarCardId { get; set; }
        public string CarCardReportingMarks { get; set; } = string.Empty;
        /// <summary>
        /// Origin and destination ids and names are all nullable, so either end may be absent; each
        /// name is set separately from its id.
        /// </summary>
        public Guid? OriginIndustryId { get; set; }
        public string? OriginIndustryName { get; set; }
        public Guid? DestinationIndustryId { get; set; }
        public string? DestinationIndustryName { get; set; }
        public string? Commodity { get; set; }
        public string Reason { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public bool IsActive { get; set; }
    }
}
