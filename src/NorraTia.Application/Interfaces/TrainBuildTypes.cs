/*
 * Plain data shapes passed between the application layer and its services, covering train
 * building, crew handoffs, decoder speed and function setup, maintenance and resources, train
 * identification by block readers, and training XP. Requests go into a service and results come
 * back. Result types with a Success flag are built through their static factories, which set
 * Success and either the payload or ErrorMessage together. Most types only hold values; the
 * exceptions are the computed flags on ResourceLevels and the XP arithmetic in
 * TrainingXpResult.Awarded. No state is shared between the types.
 */
using System;
using System.Collections.Generic;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Records give value equality, so two takeover results with the same mode, assignment and
    /// briefing compare equal.
    /// </summary>
    public record HandoffTakeoverResult
    {
        public JobAssignmentMode Mode { get; init; }
        public Guid AssignmentId { get; init; }
        public string Briefing { get; init; } = string.Empty;
    }

    /// <summary>
    /// The consist, pending orders and current issues travel as JSON strings, so whoever builds or
    /// reads this request does the serializing.
    /// </summary>
    public record HandoffHandbackRequest
    {
        public Guid OpsSessionId { get; init; }
        public Guid AssignmentId { get; init; }
        public Guid ResumingNpcPersonaId { get; init; }
        public string CurrentConsistJson { get; init; }
        public string PendingOrdersJson { get; init; }
        public string CurrentIssuesJson { get; init; }
        public string Location { get; init; }
    }

    public record HandoffHandbackResult
    {
        public JobAssignmentMode Mode { get; init; }
        public Guid AssignmentId { get; init; }
        public Guid ResumingNpcPersonaId { get; init; }
    }

    /// <summary>
    /// The optional limits are nullable so a request can leave any of them unset, while
    /// ExcludedCarTypes starts as an empty list so callers can add to it without a null check.
    /// </summary>
    public class TrainBuildAlgorithmRequest
    {
        public Guid TrainId { get; set; }
        public Guid LayoutId { get; set; }
        public Guid OrganizationId { get; set; }
        public Guid? OriginLocationId { get; set; }
        public decimal? MaxLengthFeet { get; set; }
        public int? MaxWeightLbs { get; set; }
        public List<string> ExcludedCarTypes { get; set; } = new();
        public bool IncludeCaboose { get; set; }
        public bool RequireFred { get; set; }
        /// <summary>
        /// Holds 0.1 whenever the caller does not assign a grade factor.
        /// </summary>
        public decimal GradeFactor { get; set; } = 0.1m;
        public BuildMode BuildMode { get; set; }
    }

    /// <summary>
    /// Shape returned by the build algorithm, holding ConsistEntry rows; TrainBuildResult carries
    /// TrainBuildCarEntry rows instead.
    /// </summary>
    public class TrainBuildAlgorithmResult
    {
        public List<ConsistEntry> Cars { get; set; } = new();
        public List<string> BlockOrder { get; set; } = new();
        public decimal TotalLengthFeet { get; set; }
        public int TotalWeightLbs { get; set; }
        public decimal TotalTonnage { get; set; }
        /// <summary>
        /// Starts as null; the null-forgiving initializer only silences the compiler, so the
        /// builder must assign it before anyone reads it.
        /// </summary>
        public LocomotiveRequirements LocomotiveRequirements { get; set; } = null!;
        public List<string> Warnings { get; set; } = new();
    }

    public class ConsistEntry
    {
        public Guid CarCardId { get; set; }
        public int Position { get; set; }
        public string ReportingMarks { get; set; } = string.Empty;
        public string AarCarType { get; set; } = string.Empty;
        public string CarTypeDescription { get; set; } = string.Empty;
        public string DestinationBlock { get; set; } = string.Empty;
        public string Commodity { get; set; } = string.Empty;
        public string PickupLocation { get; set; } = string.Empty;
        public string DestinationLocation { get; set; } = string.Empty;
        public bool IsLoaded { get; set; }
        public bool IsLocomotive { get; set; }
        public bool IsCaboose { get; set; }
        public bool IsHazmat { get; set; }
        public bool HasFred { get; set; }
        public decimal LengthFeet { get; set; }
        public int WeightLbs { get; set; }
    }

    public class LocomotiveRequirements
    {
        public decimal TrailingTonnage { get; set; }
        public decimal RequiredHorsepower { get; set; }
        public int MinimumUnits { get; set; }
        public int RecommendedUnits { get; set; }
        public decimal GradeFactor { get; set; }
        /// <summary>
        /// Defaults to 3000 when no value is supplied.
        /// </summary>
        public int AverageLocoHorsepower { get; set; } = 3000;
    }

    public class ConsistValidationResult
    {
        public bool IsValid { get; set; }
        public List<string> Errors { get; set; } = new();
        public List<string> Warnings { get; set; } = new();
        public int TotalCars { get; set; }
        public int LocomotiveCount { get; set; }
        public int TotalWeightLbs { get; set; }
        public decimal TotalLengthFeet { get; set; }
    }

    public class BuildTrainRequest
    {
        public Guid TrainId { get; set; }
        public Guid LayoutId { get; set; }
        public Guid OrganizationId { get; set; }
        public BuildMode BuildMode { get; set; }
    }

    public class TrainBuildResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public List<TrainBuildCarEntry> Cars { get; set; } = new();
        public List<string> BlockOrder { get; set; } = new();
        public decimal TotalLengthFeet { get; set; }
        public int TotalWeightLbs { get; set; }
        public decimal TotalTonnage { get; set; }
        public List<string> Warnings { get; set; } = new();

        /// <summary>
        /// Error sets only Success and ErrorMessage, leaving the lists empty and every total at
        /// zero.
        /// </summary>
        public static TrainBuildResult Error(string message) => new() { Success = false, ErrorMessage = message };
        /// <summary>
        /// Ok returns an empty successful result that the caller fills with cars, block order and
        /// totals afterwards.
        /// </summary>
        public static TrainBuildResult Ok() => new() { Success = true };
    }

    public class TrainBuildCarEntry
    {
        public Guid CarCardId { get; set; }
        public int Position { get; set; }
        public string ReportingMarks { get; set; } = string.Empty;
        public string AarCarType { get; set; } = string.Empty;
        public string DestinationBlock { get; set; } = string.Empty;
        public string PickupLocation { get; set; } = string.Empty;
        public string SetoutLocation { get; set; } = string.Empty;
        public bool IsLoaded { get; set; }
        public decimal LengthFeet { get; set; }
        public int WeightLbs { get; set; }
    }

    public class PowerRequirement
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }
        public int MinUnits { get; set; }
        public int RecommendedUnits { get; set; }
        public decimal TrailingTonnage { get; set; }
        public List<string> HelperDistricts { get; set; } = new();

        /// <summary>
        /// The unit counts and tonnage stay at zero and HelperDistricts stays empty on the error
        /// path.
        /// </summary>
        public static PowerRequirement Error(string message) => new() { Success = false, ErrorMessage = message };
    }

    public class TrainSwitchlistDto
    {
        public int StopSequence { get; set; }
        public string StopName { get; set; } = string.Empty;
        public List<SwitchlistCarDto> Pickups { get; set; } = new();
        public List<SwitchlistCarDto> Setouts { get; set; } = new();
    }

    public class SwitchlistCarDto
    {
        public Guid CarCardId { get; set; }
        public string ReportingMarks { get; set; } = string.Empty;
        public string AarCarType { get; set; } = string.Empty;
        public bool IsLoaded { get; set; }
        public string Cargo { get; set; } = string.Empty;
        public string TrackDesignation { get; set; } = string.Empty;
    }

    public class SpeedProfile
    {
        /// <summary>
        /// Defaults to 128 unless the profile sets another value.
        /// </summary>
        public int TotalSteps { get; init; } = 128;
        /// <summary>
        /// Keyed by speed step, with the MPH value for that step.
        /// </summary>
        public Dictionary<int, int> StepToMph { get; init; } = new();
        public decimal ForwardTrim { get; init; } = 0.1m;
        public decimal ReverseTrim { get; init; } = 0.1m;
    }

    public class EngineFunctionMap
    {
        public Dictionary<int, EngineFunctionDef> Functions { get; init; } = new();
    }

    public class EngineFunctionDef
    {
        public int FunctionNumber { get; init; }
        public string Name { get; init; } = string.Empty;
        public string? Description { get; init; }
        public EngineFunctionType Type { get; init; }
        public bool IsVirtual { get; init; }
        public List<TrainEvent> AutoActivateOn { get; init; } = new();
        public List<TrainEvent> AutoDeactivateOn { get; init; } = new();
        public int? AutoOffDelayMs { get; init; }
    }

    public class TrainMaintenanceStatus
    {
        public decimal TotalRuntimeHours { get; init; }
        public decimal RuntimeSinceLastService { get; init; }
        public decimal OdometerSinceLastService { get; init; }
        public bool ServiceDue { get; init; }
        public string? ServiceDueType { get; init; }
        public DateTime? LastServiceDate { get; init; }
        public DateTime? NextServiceDue { get; init; }
    }

    public class MaintenanceIntervals
    {
        public decimal ServiceIntervalHours { get; init; } = 100m;
        public decimal ServiceIntervalMiles { get; init; } = 500m;
        public Dictionary<string, decimal> CustomIntervals { get; init; } = new();
    }

    public class ResourceLevels
    {
        public decimal FuelPercent { get; init; } = 100m;
        public decimal WaterPercent { get; init; } = 100m;
        public decimal SandPercent { get; init; } = 100m;
        public decimal OilPercent { get; init; } = 100m;
        /// <summary>
        /// True only when a level is strictly below 20, so 20 exactly is not low but 19.9 is.
        /// </summary>
        public bool AnyLow => FuelPercent < 20 || WaterPercent < 20 || SandPercent < 20 || OilPercent < 20;
        /// <summary>
        /// True at or below zero, so a negative reading also counts as empty; any level that is
        /// empty also makes AnyLow true, because 0 is below 20.
        /// </summary>
        public bool AnyEmpty => FuelPercent <= 0 || WaterPercent <= 0 || SandPercent <= 0 || OilPercent <= 0;
    }

    public class TrainDescription
    {
        /// <summary>
        /// Each new instance gets a fresh Guid unless the initializer supplies one.
        /// </summary>
        public Guid Id { get; init; } = Guid.NewGuid();
        public string Name { get; init; } = string.Empty;
        public string? Description { get; init; }
        public bool IsPredefined { get; init; }
        public List<VehicleGroup> VehicleGroups { get; init; } = new();
        public List<string> TrainTypes { get; init; } = new();
        public List<int> RequiredFunctions { get; init; } = new();
        /// <summary>
        /// Each Min and Max pair below is nullable, so a description can set one bound, both or
        /// neither.
        /// </summary>
        public int? MinCarCount { get; init; }
        public int? MaxCarCount { get; init; }
        public decimal? MinLengthScaleFeet { get; init; }
        public decimal? MaxLengthScaleFeet { get; init; }
        public decimal? MinWeightTons { get; init; }
        public decimal? MaxWeightTons { get; init; }
        public int? MinMaxSpeed { get; init; }
        public int? MaxMaxSpeed { get; init; }
        public int? MinDccAddress { get; init; }
        public int? MaxDccAddress { get; init; }
        public List<string> RequiredTags { get; init; } = new();
        public List<string> ExcludedTags { get; init; } = new();
        public string? RequiredDirection { get; init; }
        public string? NamePattern { get; init; }
        public string? ConditionalExpression { get; init; }
        public MatchMode Mode { get; init; }
    }

    /// <summary>
    /// Registration input that lacks the Id and counters which TrainIdReaderDefinition adds.
    /// </summary>
    public class TrainIdReaderRegistration
    {
        public string BlockId { get; init; } = string.Empty;
        public string Name { get; init; }
        public TrainIdTechnology Technology { get; init; }
        public int HardwareAddress { get; init; }
        public TrainIdReaderPosition Position { get; init; }
        public string? Description { get; init; }
    }

    public class TrainIdReaderDefinition
    {
        public Guid Id { get; init; } = Guid.NewGuid();
        public string BlockId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
        public TrainIdTechnology Technology { get; init; }
        public int HardwareAddress { get; init; }
        public TrainIdReaderPosition Position { get; init; }
        public string? Description { get; init; }
        /// <summary>
        /// These two are settable rather than init-only, so they can be updated on an existing
        /// definition after it is created.
        /// </summary>
        public int IdentificationCount { get; set; }
        public DateTime? LastIdentificationUtc { get; set; }
    }

    public class TrainIdMapping
    {
        public string PhysicalId { get; init; } = string.Empty;
        public string TrainName { get; init; } = string.Empty;
        public TrainIdTechnology Technology { get; init; }
        public string? TrainDescription { get; init; }
        public string? TrainCategory { get; init; }
        /// <summary>
        /// Takes the UTC time at construction unless the initializer supplies one.
        /// </summary>
        public DateTime RegisteredUtc { get; init; } = DateTime.UtcNow;
    }

    public class TrainIdEvent
    {
        public Guid ReaderId { get; init; }
        public TrainIdTechnology Technology { get; init; }
        public string PhysicalId { get; init; } = string.Empty;
        public int? DccAddress { get; init; }
        public TrainIdDirection? Direction { get; init; }
        public int? Speed { get; init; }
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    public class TrainIdentificationResult
    {
        public bool Success { get; init; }
        public string? ErrorMessage { get; init; }
        public string? PhysicalId { get; init; }
        public string? TrainName { get; init; }
        public string? BlockId { get; init; }
        public bool IsNewTrain { get; init; }

        /// <summary>
        /// Marks a known train, filling PhysicalId, TrainName and BlockId with IsNewTrain left
        /// false.
        /// </summary>
        public static TrainIdentificationResult Identified(string physicalId, string trainName, string blockId) =>
            new() { Success = true, PhysicalId = physicalId, TrainName = trainName, BlockId = blockId };

        /// <summary>
        /// Still counts as success for an unrecognised ID, with the name built from it, for example
        /// "Unknown (ABC123)" for physical ID ABC123.
        /// </summary>
        public static TrainIdentificationResult NewTrain(string physicalId, string blockId) =>
            new() { Success = true, PhysicalId = physicalId, BlockId = blockId, IsNewTrain = true, TrainName = $"Unknown ({physicalId})" };

        /// <summary>
        /// Only ErrorMessage is set; PhysicalId, TrainName and BlockId stay null.
        /// </summary>
        public static TrainIdentificationResult Fail(string error) =>
            new() { Success = false, ErrorMessage = error };
    }

    public class TrainBlockIdentification
    {
        public string BlockId { get; init; } = string.Empty;
        public string PhysicalId { get; init; } = string.Empty;
        public string TrainName { get; init; } = string.Empty;
        public TrainIdDirection Direction { get; init; }
        public int? Speed { get; init; }
        public DateTime IdentifiedUtc { get; init; } = DateTime.UtcNow;
    }

    public class TrainIdentificationEvent
    {
        public TrainIdentificationEventType EventType { get; init; }
        public string BlockId { get; init; } = string.Empty;
        public string PhysicalId { get; init; } = string.Empty;
        public string TrainName { get; init; } = string.Empty;
        public TrainIdDirection Direction { get; init; }
        public bool IsNewTrain { get; init; }
        public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
    }

    public class TrainingXpResult
    {
        public bool Success { get; set; }
        public int BaseXp { get; set; }
        public int BonusXp { get; set; }
        public int MultiplierXp { get; set; }
        public int TotalXp { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }

        /// <summary>
        /// Adds XP for the multiplier above 1, calculated on the combined base and bonus. For
        /// example, base 100, bonus 20 and multiplier 1.5 give 120 times 0.5, which is 60, for a
        /// total of 180.
        /// </summary>
        public static TrainingXpResult Awarded(int baseXp, int bonusXp, decimal multiplier, string reason)
        {
            // The int cast truncates toward zero, so base 10, bonus 5 and multiplier 1.1 give 1.5,
            // which becomes 1. A multiplier of exactly 1 adds nothing, and one below 1 makes
            // MultiplierXp negative and lowers TotalXp.
            var multXp = (int)((baseXp + bonusXp) * (multiplier - 1));
            return new()
            {
                Success = true,
                BaseXp = baseXp,
                BonusXp = bonusXp,
                MultiplierXp = multXp,
                TotalXp = baseXp + bonusXp + multXp,
                Reason = reason
            };
        }

        /// <summary>
        /// Leaves every XP field at zero and Reason empty, setting only Success false and
        /// ErrorMessage.
        /// </summary>
        public static TrainingXpResult Failed(string error) =>
            new() { Success = false, ErrorMessage = error };
    }
}
