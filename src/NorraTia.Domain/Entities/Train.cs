/*
 * Tenant-scoped train configuration entity within one layout. It holds identity, DCC control
 * settings, live block, speed and direction, the current schedule and physical data. Create checks
 * only the name. After that, each mutator overwrites its own group of fields and stamps UpdatedAt
 * with the UTC clock, with no checks that span groups. Layout and CurrentSchedule are navigation
 * properties, and the methods here set only their id properties.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Domain.Entities
{
    /// <summary>
    /// Tenant-scoped train configuration class.
    /// </summary>
    public class Train : BaseEntity, ITenantEntity
    {
        public Guid OrganizationId { get; set; }
        public Guid LayoutId { get; private set; }
        public virtual Layout Layout { get; private set; } = null!;
        public string Name { get; private set; } = string.Empty;
        public string? Description { get; private set; }
        public string? TrainType { get; private set; }
        public int? DccAddress { get; private set; }
        public string? DccSystem { get; private set; }
        public Guid? CurrentBlockId { get; private set; }
        public int? CurrentSpeed { get; private set; }
        public string? Direction { get; private set; }
        public string? OperationMode { get; private set; }
        public Guid? CurrentScheduleId { get; private set; }
        public virtual OperationsSchedule? CurrentSchedule { get; private set; }
        public string? NextMarker { get; private set; }
        public decimal? Length { get; private set; }
        public int? MaxSpeed { get; private set; }
        public decimal? BrakeCompensation { get; private set; }
        public string? AvailableFunctions { get; private set; }
        public string? CurrentFunctions { get; private set; }
        public string? Symbol { get; private set; }
        public Guid? HomeLocationBlockId { get; private set; }
        public string? Era { get; private set; }
        public string? Notes { get; private set; }
        public Guid? OperationsRouteId { get; private set; }

        /// <summary>
        /// Starts empty, and no method in this class adds to it or reorders it. TrainConsist rows
        /// link rolling stock to the train by TrainId.
        /// </summary>
        public virtual ICollection<TrainConsist> Consist { get; private set; } = new List<TrainConsist>();

        private Train() { }

        /// <summary>
        /// Only the name is validated. Empty layout or organization ids are accepted, and
        /// DccAddress may stay null.
        /// </summary>
        public static Train Create(Guid layoutId, Guid organizationId, string name, int? dccAddress = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Train name is required", nameof(name));

            return new Train
            {
                LayoutId = layoutId,
                OrganizationId = organizationId,
                Name = name,
                DccAddress = dccAddress,
                CreatedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// The block id is stored as given. It is not checked against the layout or against
        /// HomeLocationBlockId.
        /// </summary>
        public void UpdateLocation(Guid blockId)
        {
            CurrentBlockId = blockId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Speed is not range-checked against MaxSpeed or anything else. A null direction keeps the
        /// previous Direction, so UpdateSpeed(0) stops the train but leaves its last direction in
        /// place.
        /// </summary>
        public void UpdateSpeed(int speed, string? direction = null)
        {
            CurrentSpeed = speed;
            if (direction != null)
                Direction = direction;
            
            UpdatedAt = DateTime.UtcNow;
        }

        public void SetSchedule(Guid scheduleId)
        {
            CurrentScheduleId = scheduleId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// This also clears NextMarker, which SetSchedule never touches. As a result, a marker
        /// survives a SetSchedule to a new schedule but not a ClearSchedule.
        /// </summary>
        public void ClearSchedule()
        {
            CurrentScheduleId = null;
            NextMarker = null;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// brakeCompensation defaults to null. A call that omits it therefore erases any stored
        /// BrakeCompensation rather than keeping it.
        /// </summary>
        public void UpdatePhysicalCharacteristics(decimal? length, int? maxSpeed, decimal? brakeCompensation = null)
        {
            Length = length;
            MaxSpeed = maxSpeed;
            BrakeCompensation = brakeCompensation;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Each field is replaced wholesale, so passing null for symbol, description or any other
        /// optional value clears it. Only the name must be non-blank.
        /// </summary>
        public void UpdateDetails(string name, string? symbol, int? dccAddress, string? description, 
            string? trainType, string? era, string? notes)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("Train name is required", nameof(name));

            Name = name;
            Symbol = symbol;
            DccAddress = dccAddress;
            Description = description;
            TrainType = trainType;
            Era = era;
            Notes = notes;
            UpdatedAt = DateTime.UtcNow;
        }

        public void UpdateControl(string? dccSystem, string? operationMode)
        {
            DccSystem = dccSystem;
            OperationMode = operationMode;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Passing null clears the home location.
        /// </summary>
        public void SetHomeLocation(Guid? blockId)
        {
            HomeLocationBlockId = blockId;
            UpdatedAt = DateTime.UtcNow;
        }

        /// <summary>
        /// Set or clear the operations route for this train.
        /// </summary>
        public void SetOperationsRoute(Guid? operationsRouteId)
        {
            OperationsRouteId = operationsRouteId;
            UpdatedAt = DateTime.UtcNow;
        }
    }
}
