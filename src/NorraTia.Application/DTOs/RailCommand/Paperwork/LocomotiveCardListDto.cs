/*
 * A mutable list row describing a locomotive card, with reporting marks plus optional class, DCC
 * settings, function map, assignment and rolling-stock link.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class LocomotiveCardListDto
    {
        public Guid Id { get; set; }
        public string ReportingMarks { get; set; } = string.Empty;
        public string? RoadNumber { get; set; }
        public string? LocomotiveClass { get; set; }
        /// <summary>
        /// DccAddress and DccChannel are nullable ints, so an unset value stays distinct from zero.
        /// </summary>
        public int? DccAddress { get; set; }
        public int? DccChannel { get; set; }
        public string? NormalAssignment { get; set; }
        public string? FunctionMap { get; set; }
        public string? AssignedTrainSymbol { get; set; }
        public Guid? RollingStockId { get; set; }
    }
}
