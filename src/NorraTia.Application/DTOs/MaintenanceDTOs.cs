/*
 * Maintenance data for rolling stock. MaintenanceLogDto is one log entry and holds
 * MaintenanceDocumentDto references with captions. MaintenanceStatsDto carries counts, total cost,
 * dates and breakdowns for a set of entries.
 */
using NorraTia.Domain.Enums;

namespace NorraTia.Application.DTOs
{
    public class MaintenanceLogDto
    {
        public Guid Id { get; set; }
        public Guid RollingStockId { get; set; }
        public string? RollingStockName { get; set; }
        public DateTime Date { get; set; }
        public string? PerformedBy { get; set; }
        public decimal? Cost { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; }
        /// <summary>
        /// New entries default to the Custom type.
        /// </summary>
        public MaintenanceType Type { get; set; } = MaintenanceType.Custom;
        public string Description { get; set; } = string.Empty;
        public int? TimeSpentMinutes { get; set; }
        public decimal? OperatingHours { get; set; }
        /// <summary>
        /// Attachments are plain strings, while Documents are id and caption pairs; both lists
        /// start empty.
        /// </summary>
        public List<string> Attachments { get; set; } = new();
        public List<MaintenanceDocumentDto> Documents { get; set; } = new();
    }

    /// <summary>
    /// A document attached to a maintenance log entry.
    /// </summary>
    public class MaintenanceDocumentDto
    {
        public Guid DocumentId { get; set; }
        public string? Caption { get; set; }
    }

    public class MaintenanceStatsDto
    {
        public int TotalMaintenance { get; set; }
        public int ScheduledMaintenance { get; set; }
        public int CompletedMaintenance { get; set; }
        public int OverdueMaintenance { get; set; }
        public decimal TotalCost { get; set; }
        public DateTime? LastMaintenanceDate { get; set; }
        public DateTime? NextMaintenanceDate { get; set; }
        /// <summary>
        /// Type counts are keyed by string. Cost totals are keyed by int, and the caller decides
        /// what the key means.
        /// </summary>
        public Dictionary<string, int> MaintenanceByType { get; set; } = new();
        public Dictionary<int, decimal> CostByMonth { get; set; } = new();
    }
}
