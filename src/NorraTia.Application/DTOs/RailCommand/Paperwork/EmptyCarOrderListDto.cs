/*
 * A mutable list row for an empty-car request from one industry, with quantity, car type and
 * optional fulfilment details.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class EmptyCarOrderListDto
    {
        public Guid Id { get; set; }
        public Guid RequestingIndustryId { get; set; }
        public string RequestingIndustryName { get; set; } = string.Empty;
        public string CarTypeRequested { get; set; } = string.Empty;
        public int Quantity { get; set; }
        public DateTime RequestedAt { get; set; }
        public DateTime? FulfilledAt { get; set; }
        public Guid? FulfilledByCarCardId { get; set; }
        public string? FulfilledByReportingMarks { get; set; }
        public string? Notes { get; set; }
        /// <summary>
        /// IsFulfilled is stored on its own; this class does not derive it from FulfilledAt or
        /// FulfilledByCarCardId, so whoever fills the row must keep them consistent.
        /// </summary>
        public bool IsFulfilled { get; set; }
    }
}
