/*
 * Plain XP award log entry with public setters and no behaviour. BaseXp, BonusXp and Multiplier
 * are optional breakdown fields, and nothing here checks that they add up to XpAwarded.
 */
using System;
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    public class TrainingXpLog : BaseEntity
    {
        public Guid UserId { get; set; }
        public Guid ReferenceId { get; set; }
        public string ActivityType { get; set; } = string.Empty;
        public int XpAwarded { get; set; }
        
        public string Description { get; set; } = string.Empty;
        public DateTime AwardedAt { get; set; }
        
        public int? BaseXp { get; set; }
        public int? BonusXp { get; set; }
        public decimal? Multiplier { get; set; } // e.g. 1.5 for 1.5x

        public TrainingXpLog() { }
    }
}
