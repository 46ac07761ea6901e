/*
 * Links one rolling stock item to a train at an ordinal Position. The link can be flagged as a
 * locomotive and can carry a free-text orientation. Create sets the ids, position and flag, and
 * each setter changes one field and stamps UpdatedAt.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Tenant-scoped train consist class.
    /// </summary>
    public class TrainConsist : BaseEntity
    {
        public Guid TrainId { get; private set; }
        public virtual Train Train { get; private set; } = null!;
        public Guid RollingStockId { get; private set; }
        public virtual RollingStock RollingStock { get; private set; } = null!;
        public int Position { get; private set; }
        public bool IsLocomotive { get; private set; }
        public string? Orientation { get; private set; }

        private TrainConsist() { }

        /// <summary>
        /// No validation is done. Duplicate, zero or negative positions within the same train are
        /// not prevented here. Orientation stays null until SetOrientation is called.
        /// </summary>
        public static TrainConsist Create(Guid trainId, Guid rollingStockId, 
            int position, bool isLocomotive = false)
        {
            return new TrainConsist
            {
                TrainId = trainId,
                RollingStockId = rollingStockId,
                Position = position,
                IsLocomotive = isLocomotive,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Only this row moves. Shifting the other consist entries to keep positions unique is up
        /// to the caller.
        /// </summary>
        public void UpdatePosition(int position)
        {
            Position = position;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetAsLocomotive(bool isLocomotive)
        {
            IsLocomotive = isLocomotive;
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetOrientation(string orientation)
        {
            Orientation = orientation;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
