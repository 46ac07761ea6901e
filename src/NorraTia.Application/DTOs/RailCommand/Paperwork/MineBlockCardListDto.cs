/*
 * A mutable list row for a mine block card, naming the mine industry, block and car count.
 */
using System;

namespace NorraTia.Application.DTOs.RailCommand.Paperwork
{
    public class MineBlockCardListDto
    {
        public Guid Id { get; set; }
        public Guid MineIndustryId { get; set; }
        public string MineIndustryName { get; set; } = string.Empty;
        public string BlockIdentifier { get; set; } = string.Empty;
        public string? CarType { get; set; }
        /// <summary>
        /// CarCount is a plain int with no range check in this class.
        /// </summary>
        public int CarCount { get; set; }
        public string? Commodity { get; set; }
    }
}
