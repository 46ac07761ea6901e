/*
 * A flat list row for a bad-order overlay on one car card, with its reporting marks and optional
 * clearing details.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class BadOrderOverlayListDto
    {
        public Guid Id { get; set; }
        public Guid CarCardId { get; set; }
        public string CarCardReportingMarks { get; set; } = string.Empty;
        public string Reason { get; set; }
        public DateTime DiscoveredAt { get; set; }
        public DateTime? ClearedAt { get; set; }
        public string? ClearingNotes { get; set; }
        /// <summary>
        /// IsActive is a separately settable flag; nothing in this class derives it from ClearedAt.
        /// </summary>
        public bool IsActive { get; set; }
    }
}
