/*
 * Defines the application's EF Core context: the ASP.NET Core Identity tables for ApplicationUser
 * with Guid keys, a DbSet for each domain entity, and the model rules for a subset of them. The
 * constructors decide which collaborators the context holds (the current user service and the
 * domain event service) and whether it is flagged headless; each constructor passes its options
 * straight to the base, so those options choose the database provider. OnConfiguring only silences
 * two EF warnings. OnModelCreating runs in a fixed order: Identity's base mapping, AdminAlert,
 * every configuration class in this assembly, then inline rules for users, prototype and model
 * catalogue tables, and RailCommand entities. Order matters because a later setting for the same
 * entity and facet replaces an earlier one.
 */
using System;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using NorraTia.Domain.Identity;
using NorraTia.Domain.Entities.Identity;
using NorraTia.Domain.Entities.Billing;
using NorraTia.Domain.Entities.Incidents;
using NorraTia.Domain.Entities.Analytics;
using NorraTia.Domain.Entities.Jobs;
using NorraTia.Domain.Entities.BOM;
using NorraTia.Domain.Entities.Projects;
using NorraTia.Domain.Entities.Research;
using NorraTia.Domain.Entities.Learning;
using NorraTia.Domain.Entities.DataQuality;
using NorraTia.Domain.Entities.Transport;
using NorraTia.Domain.Entities.Rostering;
using NorraTia.Domain.Entities.Tours;
using NorraTia.Domain.Entities.Prototype;
using NorraTia.Domain.Entities.Timetables;
using NorraTia.Domain.Entities.Operations;
using NorraTia.Domain.Entities.Workshop;
using NorraTia.Domain.Entities.Planning;
using NorraTia.Domain.Entities.Infrastructure;
using NorraTia.Domain.Entities.Auth;
using NorraTia.Domain.Entities.Ar;
using NorraTia.Domain.Entities.Stock;
using NorraTia.Domain.Entities.Model;
using NorraTia.Domain.Entities.RailRoad;
using NorraTia.Domain.Entities.Interop;
using DomainEventOutboxMessage = NorraTia.Domain.Entities.Identity.OutboxMessage;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;
using NorraTia.Application.Common;
using NorraTia.Application.Services;
using NorraTia.Application.Commands.Locomotives;
using NorraTia.Application.Commands.Wagons;
using NorraTia.Application.Commands.ConsistPatterns;
using NorraTia.Application.Commands.TimetableSnapshots;
using NorraTia.Application.Commands.Incidents;
using NorraTia.Application.Commands.Stations;
using NorraTia.SharedKernel;
using System.Reflection;

namespace NorraTia.Infrastructure.Data;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// Set by the three-argument constructor and the headless constructor; it stays null when the
    /// context is built from options alone or through the design-time constructor, so any reader of
    /// it must allow for null.
    /// </summary>
    private readonly ICurrentUserService? _currentUserService;
    /// <summary>
    /// Assigned only by the constructor that takes both an ICurrentUserService and an
    /// IDomainEventService; in every other constructor it keeps its default of null.
    /// </summary>
    private readonly IDomainEventService? _domainEventService;
    /// <summary>
    /// True only when the design-time constructor is used or when the headless constructor is given
    /// true; both standard constructors set it to false.
    /// </summary>
    private readonly bool _isHeadless;

    // DbSets
    public DbSet<Transaction> Transactions { get; set; }
    /// <summary>
    /// EF Core finds every DbSet property on this class when it builds the model. A set with no
    /// ToTable call here or in a configuration class takes the property name as its table name, so
    /// renaming a property renames the table and needs a migration.
    /// </summary>
    public DbSet<Subscription> Subscriptions { get; set; }
    public DbSet<Plan> Plans { get; set; }
    public DbSet<Tenant> Tenants { get; set; }
    public DbSet<AdminAlert> AdminAlerts { get; set; }
    public DbSet<Incident> Incidents { get; set; }
    public DbSet<AnalyticsAggregation> AnalyticsAggregations { get; set; }
    public DbSet<BackgroundJob> BackgroundJobs { get; set; }
    public DbSet<BillOfMaterial> BillOfMaterials { get; set; }
    public DbSet<NorraTia.Domain.Entities.BOM.DeliveryEvent> DeliveryEvents { get; set; }
    public DbSet<Project> Projects { get; set; }
    public DbSet<ResearchSource> ResearchSources { get; set; }
    public DbSet<TrainingModel> TrainingModels { get; set; }
    public DbSet<ValidationMetric> ValidationMetrics { get; set; }
    public DbSet<HumanFeedback> HumanFeedbacks { get; set; }
    public DbSet<DataQualityIssue> DataQualityIssues { get; set; }
    public DbSet<NorraTia.Domain.Entities.DataQuality.CurationTask> CurationTasks { get; set; }
    // Transport / Logistics / Consist Management Schema
    public DbSet<Locomotive> Locomotives { get; set; }
    public DbSet<LocomotiveCertification> LocomotiveCertifications { get; set; }
    public DbSet<LocomotiveTelemetry> LocomotiveTelemetries { get; set; }
    public DbSet<ShuntingLocomotive> ShuntingLocomotives { get; set; }
    public DbSet<Wagon> Wagons { get; set; }
    public DbSet<WagonCertification> WagonCertifications { get; set; }
    public DbSet<WagonDimension> WagonDimensions { get; set; }
    public DbSet<WagonLoadEnvelope> WagonLoadEnvelopes { get; set; }
    public DbSet<WagonMaintenanceSchedule> WagonMaintenanceSchedules { get; set; }
    public DbSet<WagonOwnership> WagonOwnerships { get; set; }
    public DbSet<MaintenanceTask> MaintenanceTasks { get; set; }
    public DbSet<ConsistPattern> ConsistPatterns { get; set; }
    public DbSet<ConsistWagon> ConsistWagons { get; set; }
    public DbSet<CommodityType> CommodityTypes { get; set; }
    /// <summary>
    /// The RailRoad namespace also has a BrakeSystem type, mapped further down as
    /// RailRoadBrakeSystems. This set names the Transport type in full.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Transport.BrakeSystem> BrakeSystems { get; set; }
    public DbSet<BrakeSystemProfile> BrakeSystemProfiles { get; set; }
    public DbSet<CouplerType> CouplerTypes { get; set; }
    public DbSet<PickupOperation> PickupOperations { get; set; }
    public DbSet<PickupCriteriaMatrix> PickupCriteriaMatrices { get; set; }
    public DbSet<PickupRoute> PickupRoutes { get; set; }
    public DbSet<PickupRoutePlan> PickupRoutePlans { get; set; }
    public DbSet<Rostering.OperatorCrewPool> OperatorCrewPools { get; set; }
    public DbSet<Rostering.CrewPosition> CrewPositions { get; set; }
    public DbSet<Rostering.CrewAssignment> CrewAssignments { get; set; }
    public DbSet<Rostering.CrewAssignmentSegment> CrewAssignmentSegments { get; set; }
    public DbSet<Tours.TourAssignment> TourAssignments { get; set; }
    public DbSet<Prototype.PrototypeSource> PrototypeSources { get; set; }
    public DbSet<Prototype.PrototypeCompany> PrototypeCompanies { get; set; }
    public DbSet<Prototype.PrototypeDivision> PrototypeDivisions { get; set; }
    public DbSet<Prototype.PrototypeDepot> PrototypeDepots { get; set; }
    public DbSet<Prototype.PrototypeLocomotive> PrototypeLocomotives { get; set; }
    public DbSet<Prototype.PrototypeWagon> PrototypeWagons { get; set; }
    /// <summary>
    /// These three sets use shorter property names than their types, so unless a configuration
    /// class sets ToTable their default tables are Structures, GraphNodes and GraphEdges, not names
    /// starting with Prototype.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeStructure> Structures { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeGraphNode> GraphNodes { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeGraphEdge> GraphEdges { get; set; }
    public DbSet<Prototype.PrototypeSignal> PrototypeSignals { get; set; }
    public DbSet<Prototype.EmergencyResponse.PrototypeEmergencyIncident> PrototypeEmergencyIncidents { get; set; }
    public DbSet<Prototype.EmergencyResponse.PrototypeEmergencyUnit> PrototypeEmergencyUnits { get; set; }
    public DbSet<Prototype.EmergencyResponse.PrototypeEmergencyDispatch> PrototypeEmergencyDispatches { get; set; }
    public DbSet<Prototype.EmergencyResponse.PrototypeEmergencyUnitAssignment> PrototypeEmergencyUnitAssignments { get; set; }
    // Global reference data
    public DbSet<PrototypeEra> PrototypeEras { get; set; }
    public DbSet<PrototypeEraLocomotive> PrototypeEraLocomotives { get; set; }
    public DbSet<PrototypeEraWagon> PrototypeEraWagons { get; set; }
    public DbSet<PrototypeStation> PrototypeStations { get; set; }
    public DbSet<PrototypeDivisionStation> PrototypeDivisionStations { get; set; }
    // Opinion/heritage overlays
    public DbSet<PrototypeLocomotiveSignatureFeature> PrototypeLocomotiveSignatureFeatures { get; set; }
    public DbSet<PrototypeLocomotiveHeritageEvent> PrototypeLocomotiveHeritageEvents { get; set; }
    public DbSet<PrototypeLocomotiveEragram> PrototypeLocomotiveEragrams { get; set; }
    public DbSet<OpinionLayer> OpinionLayers { get; set; }
    public DbSet<OpinionLayerVote> OpinionLayerVotes { get; set; }
    // Rights/CDR (Colorado DOT Policy Manual)
    public DbSet<RightsChapterPrecedence> RightsChapterPrecedences { get; set; }
    public DbSet<RightsPriority> RightsPriorities { get; set; }
    public DbSet<RightsAssignment> RightsAssignments { get; set; }
    public DbSet<Tours.TourTheming> TourThemings { get; set; }
    public DbSet<CrewTheorySource> CrewTheorySources { get; set; }
    public DbSet<CrewTheoryProfile> CrewTheoryProfiles { get; set; }
    public DbSet<Timetables.ScheduleProfile> ScheduleProfiles { get; set; }
    public DbSet<Timetables.ScheduleProfileSection> ScheduleProfileSections { get; set; }
    public DbSet<Timetables.ServicePlan> ServicePlans { get; set; }
    public DbSet<Timetables.ScheduleArrangement> ScheduleArrangements { get; set; }
    public DbSet<Timetables.StationTimetable> StationTimetables { get; set; }
    public DbSet<Timetables.StationTimetableSnapshot> StationTimetableSnapshots { get; set; }
    public DbSet<Timetables.StationTimetableSnapshotRow> StationTimetableSnapshotRows { get; set; }
    public DbSet<Timetables.StationMaterialAllocation> StationMaterialAllocations { get; set; }
    public DbSet<Timetables.NamedAllocation> NamedAllocations { get; set; }
    public DbSet<Timetables.ContactSheetFamily> ContactSheetFamilies { get; set; }
    public DbSet<Timetables.ContactSheet> ContactSheets { get; set; }
    // Operations oversight (Tier 2)
    public DbSet<Operations.OperatingPermit> OperatingPermits { get; set; }
    public DbSet<Operations.AccidentReport> AccidentReports { get; set; }
    public DbSet<Operations.WeatherObservation> WeatherObservations { get; set; }
    public DbSet<Operations.WeatherAlert> WeatherAlerts { get; set; }
    public DbSet<Workshop.WorkOrder> WorkOrders { get; set; }
    public DbSet<Workshop.Inspection> WorkshopInspections { get; set; }
    public DbSet<Workshop.ServiceRecord> WorkshopServiceRecords { get; set; }
    public DbSet<Workshop.IntervalDefinition> WorkshopIntervalDefinitions { get; set; }
    public DbSet<Planning.SurveyVisualisation> SurveyVisualisations { get; set; }
    public DbSet<Planning.SurveyObservation> SurveyObservations { get; set; }
    // Planning Phase 4 — capacity engine
    public DbSet<Planning.DemandStream> DemandStreams { get; set; }
    /// <summary>
    /// The property name is singular and sets the default table name, so with no ToTable elsewhere
    /// the table is ServicePatternCatalog, not a plural of the entity name.
    /// </summary>
    public DbSet<Planning.ServicePatternCatalogEntry> ServicePatternCatalog { get; set; }
    public DbSet<Planning.ServicePeriodConfig> ServicePeriodConfigs { get; set; }
    /// <summary>
    /// Same as above: the set and its default table are named SystemStock with no plural, matching
    /// the property and not the type.
    /// </summary>
    public DbSet<Planning.SystemStock> SystemStock { get; set; }
    public DbSet<Planning.CapacityConstraintRule> CapacityConstraintRules { get; set; }
    // Planning Phase 8 — what-if scenario engine
    public DbSet<Planning.Scenario> Scenarios { get; set; }
    public DbSet<Planning.ScenarioSnapshot> ScenarioSnapshots { get; set; }
    public DbSet<Planning.ScenarioOverrideRecord> ScenarioOverrideRecords { get; set; }
    public DbSet<Planning.PlanningScenario> PlanningScenarios { get; set; }
    public DbSet<Planning.ScenarioBaselineLink> ScenarioBaselineLinks { get; set; }
    // Phase 9 — Graph editing engine
    public DbSet<Infrastructure.Edit> Edits { get; set; }
    public DbSet<Infrastructure.EditValidationIssue> EditValidationIssues { get; set; }
    public DbSet<Infrastructure.EditReview> EditReviews { get; set; }
    public DbSet<NorraTia.Domain.Entities.Auth.Permission> Permissions { get; set; }
    public DbSet<NorraTia.Domain.Entities.Auth.RolePermission> RolePermissions { get; set; }
    public DbSet<NorraTia.Domain.Entities.Auth.UserPermission> UserPermissions { get; set; }
    /// <summary>
    /// The element type is the Identity OutboxMessage, reached through the DomainEventOutboxMessage
    /// alias in the using block; the alias is what keeps the name OutboxMessage from clashing with
    /// any other type of that name brought in by the many namespace imports.
    /// </summary>
    public DbSet<DomainEventOutboxMessage> OutboxMessages { get; set; }
    public DbSet<AuditEvent> AuditEvents { get; set; }
    public DbSet<ElementAuditEntry> ElementAuditEntries { get; set; }
    public DbSet<SecurityEvent> SecurityEvents { get; set; }
    public DbSet<RetentionPolicy> RetentionPolicies { get; set; }
    // AR/Virtual Window
    public DbSet<ArViewportMesh> ArViewportMeshes { get; set; }
    public DbSet<Domain.Entities.Ar.ArOverlay> ArOverlays { get; set; }
    // User domain aggregate
    public DbSet<NorraTia.Domain.Entities.Identity.UserFavourite> UserFavourites { get; set; }
    public DbSet<NorraTia.Domain.Entities.Identity.UserPassportPage> UserPassportPages { get; set; }
    public DbSet<NorraTia.Domain.Entities.Identity.UserPassportEntry> UserPassportEntries { get; set; }
    public DbSet<NorraTia.Domain.Entities.Identity.UserCompletionSummary> UserCompletionSummaries { get; set; }
    // Stock & Livery
    public DbSet<StockClass> StockClasses { get; set; }
    public DbSet<Domain.Entities.Stock.Railcar> Railcars { get; set; }
    public DbSet<Domain.Entities.Stock.LocoLivery> LocoLiveries { get; set; }
    public DbSet<Domain.Entities.Stock.Headcode> Headcodes { get; set; }
    /// <summary>
    /// For the model catalogue sets, the table names come from the ToTable calls in OnModelCreating
    /// and not from these property names; ModelReviews, for example, maps to model.Reviews and
    /// Manufacturers to model.Manufacturers.
    /// </summary>
    public DbSet<ModelManufacturer> Manufacturers { get; set; }
    public DbSet<ModelProductLine> ProductLines { get; set; }
    public DbSet<ModelProduct> Products { get; set; }
    public DbSet<ModelArchetype> Archetypes { get; set; }
    public DbSet<Domain.Entities.Model.ModelReview> ModelReviews { get; set; }
    public DbSet<ModelRetailer> Retailers { get; set; }
    public DbSet<ModelProductAvailability> ProductAvailability { get; set; }

    // Interop Phase 1 — Railway Markup Language + provenance
    public DbSet<Provenance> Provenance { get; set; }
    public DbSet<ComplianceCheck> ComplianceChecks { get; set; }
    public DbSet<Ontology> Ontologies { get; set; }
    public DbSet<Concept> Concepts { get; set; }
    public DbSet<ConceptRelation> ConceptRelations { get; set; }
    public DbSet<EntityConceptMapping> EntityConceptMappings { get; set; }
    public DbSet<ChangeIntegrityRollup> ChangeIntegrityRollups { get; set; }

    // Interop Phase 2 — wayside trackside signalling (SSI/ESTW)
    public DbSet<SsiInterlockingRow> SsiInterlockingRows { get; set; }
    public DbSet<SignalAddress> SignalAddresses { get; set; }
    public DbSet<SignalAspect> SignalAspects { get; set; }
    public DbSet<RouteSetting> RouteSettings { get; set; }
    public DbSet<SignalPhysicalBinding> SignalPhysicalBindings { get; set; }
    public DbSet<TrackCircuit> TrackCircuits { get; set; }

    // Interop Phase 3 — standards-data (EDIFACT/XML over BPM, EN 12380/12381, TSI TAF)
    public DbSet<EdifactInterchange> EdifactInterchanges { get; set; }
    public DbSet<EdifactMessageSchemaCatalogEntry> EdifactMessageSchemaCatalogEntries { get; set; }
    public DbSet<EdifactSchemaField> EdifactSchemaFields { get; set; }

    // Interop Phase 4 — payload wire-format codecs + fleet badge
    public DbSet<LocomotiveMetadataLocoIndepBp03> LocomotiveMetadataLocoIndepBp03 { get; set; }
    public DbSet<LocomotiveMetadataLocoIndepExtBp03> LocomotiveMetadataLocoIndepExtBp03 { get; set; }
    public DbSet<LocomotiveMetadataLocoDepBp04> LocomotiveMetadataLocoDepBp04 { get; set; }
    public DbSet<LocomotiveMetadataLocoDepExtBp04> LocomotiveMetadataLocoDepExtBp04 { get; set; }
    public DbSet<NewWagonEquipmentFeatureBp05> NewWagonEquipmentFeatureBp05 { get; set; }
    public DbSet<NewWagonEquipmentFeatureAddBp05> NewWagonEquipmentFeatureAddBp05 { get; set; }
    public DbSet<PayloadValidation> PayloadValidations { get; set; }
    public DbSet<LocomotiveAreaClassificationBp03> LocomotiveAreaClassificationBp03 { get; set; }
    public DbSet<LocomotiveFireClassificationBp04> LocomotiveFireClassificationBp04 { get; set; }
    public DbSet<CouplerClassificationBp05> CouplerClassificationBp05 { get; set; }
    public DbSet<Domain.Entities.RailRoad.ConsistInteropBadge> ConsistInteropBadges { get; set; }
    public DbSet<Domain.Entities.RailRoad.LiveryReskinInterchangeAccuracyReport> LiveryReskinInteropReports { get; set; }
    // Civil engineering elements
    public DbSet<Civil.MaxSpeedPath> MaxSpeedPaths { get; set; }
    public DbSet<Civil.AxleLoadRoute> AxleLoadRoutes { get; set; }
    public DbSet<Civil.GradielineSection> GradielineSections { get; set; }
    public DbSet<Civil.LocalTracks> LocalTracks { get; set; }
    public DbSet<Civil.MainTrack> MainTracks { get; set; }
    public DbSet<Civil.ResponsibilityLimit> ResponsibilityLimits { get; set; }
    public DbSet<Civil.RouteSection> RouteSections { get; set; }
    public DbSet<Civil.SwitchboardCenter> SwitchboardCenters { get; set; }
    public DbSet<Civil.TrackClearance> TrackClearances { get; set; }
    public DbSet<Civil.TrackClosure> TrackClosures { get; set; }
    public DbSet<Civil.TrackCurve> TrackCurves { get; set; }
    public DbSet<Civil.TrackJunzou> TrackJunzouElements { get; set; }
    public DbSet<Civil.TrafficProgramLimit> TrafficProgramLimits { get; set; }
    public DbSet<Civil.TramStop> TramStops { get; set; }

    // RailCommand — operations data model (RC-Phase-1)
    public DbSet<LayoutGraphNode> LayoutGraphNodes { get; set; }
    public DbSet<LayoutGraphEdge> LayoutGraphEdges { get; set; }
    public DbSet<HardwareBinding> HardwareBindings { get; set; }
    public DbSet<Network> Networks { get; set; }
    public DbSet<LocomotivePool> LocomotivePools { get; set; }
    public DbSet<CommodityAssignment> CommodityAssignments { get; set; }
    public DbSet<SignalDefinition> SignalDefinitions { get; set; }
    public DbSet<OperationsEvent> OperationsEvents { get; set; }
    public DbSet<OperationsVariable> OperationsVariables { get; set; }
    public DbSet<PerformanceTarget> PerformanceTargets { get; set; }
    public DbSet<TrainLengthBudget> TrainLengthBudgets { get; set; }
    public DbSet<MeshNode> MeshNodes { get; set; }
    public DbSet<MeshLink> MeshLinks { get; set; }
    public DbSet<PowerDistrict> PowerDistricts { get; set; }
    public DbSet<SupplierRegion> SupplierRegions { get; set; }
    public DbSet<PillarParityScore> PillarParityScores { get; set; }
    public DbSet<OperationallyGradedSwitch> OperationallyGradedSwitches { get; set; }
    public DbSet<PassengerStationDetail> PassengerStationDetails { get; set; }
    public DbSet<SwitchboardCell> SwitchboardCells { get; set; }
    public DbSet<UnsupportedRealismRequest> UnsupportedRealismRequests { get; set; }
    public DbSet<SwitchboardElementType> SwitchboardElementTypes { get; set; }
    public DbSet<RcOperationalCrew> RcOperationalCrews { get; set; }
    public DbSet<RcStationTimetable> RcStationTimetables { get; set; }
    public DbSet<DivisionSliverComparison> DivisionSliverComparisons { get; set; }
    public DbSet<SchematicStructure> RcSchematicStructures { get; set; }
    public DbSet<SchematicBridge> RcSchematicBridges { get; set; }
    public DbSet<SchematicCulvert> RcSchematicCulverts { get; set; }
    public DbSet<SchematicGroundElevation> RcSchematicGroundElevations { get; set; }
    public DbSet<Domain.Entities.RailCommand.ExchangeProfile> ExchangeProfiles { get; set; }
    public DbSet<Domain.Entities.RailCommand.RightsDeclaration> RightsDeclarations { get; set; }
    public DbSet<Domain.Entities.RailCommand.RightsStateHistory> RightsStateHistories { get; set; }
    public DbSet<Domain.Entities.RailCommand.ChangeIntegrityRollupSnapshot> ChangeIntegrityRollupSnapshots { get; set; }
    public DbSet<EraSnapshot> EraSnapshots { get; set; }
    public DbSet<SmartTestPackage> SmartTestPackages { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.CollisionProfile> CollisionProfiles { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.PartSinkLink> PartSinkLinks { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.PartSource> PartSources { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.CtcBindingCandidate> CtcBindingCandidates { get; set; }

    // RailCommand — supply chain (Phase 8.5)
    public DbSet<LayoutSupplyChain> LayoutSupplyChains { get; set; }
    public DbSet<CatalogueCollection> CatalogueCollections { get; set; }
    public DbSet<ImportSession> ImportSessions { get; set; }
    public DbSet<ImportSessionItem> ImportSessionItems { get; set; }
    /// <summary>
    /// Two different types sit behind similar names: BillOfMaterials (the type here) and
    /// BillOfMaterial, whose set already uses the property name BillOfMaterials. A class cannot
    /// hold two members with the same name, so this set is BillOfMaterialsList and its default
    /// table takes that name.
    /// </summary>
    public DbSet<BillOfMaterials> BillOfMaterialsList { get; set; }
    public DbSet<BillOfMaterialItem> BillOfMaterialItems { get; set; }
    public DbSet<ConstructionWave> ConstructionWaves { get; set; }
    /// <summary>
    /// From here the Navigation entities are written with partial namespace paths, so each set
    /// names its exact type even where a type of the same simple name exists in another imported
    /// namespace.
    /// </summary>
    public DbSet<Domain.Entities.Infrastructure.Navigation.Loops> Loops { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.MacroZone> MacroZones { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrderOfDevelopment> OrderOfDevelopments { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrderOfDevelopmentBlock> OrderOfDevelopmentBlocks { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrderOfDevelopmentInterpolationSeed> OrderOfDevelopmentInterpolationSeeds { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ExistingCatenary> ExistingCatenaries { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ConstructionPhase> ConstructionPhases { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ContractPackage> ContractPackages { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ContractorPack> ContractorPacks { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ArgusBlockItem> ArgusBlockItems { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SigmaBlockItem> SigmaBlockItems { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.TrackCircuitBlockItem> TrackCircuitBlockItems { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.CtcBlockItem> CtcBlockItems { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LocoBlockItem> LocoBlockItems { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.TrafficDistribution> TrafficDistributions { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.TrackResistance> TrackResistances { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.DielectricSeparation> DielectricSeparations { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.EnglishWelshCab> EnglishWelshCabs { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.RateModification> RateModifications { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OccupationControl> OccupationControls { get; set; }
    /// <summary>
    /// ReturnEntry appears twice: this one from Navigation.OrganisationalPlanning, and a second
    /// from Navigation itself, mapped further down as NavigatioReturnEntries. The distinct property
    /// names keep their default table names apart.
    /// </summary>
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrganisationalPlanning.ReturnEntry> ReturnEntries { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrganisationalPlanning.ReturnSubEntry> ReturnSubEntries { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.CcsisZone> CcsisZones { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SsiRecord> SsiRecords { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.GwrGuageRecord> GwrGuageRecords { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.TrustFlags> TrustFlags { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.NdmGateway> NdmGateways { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.RouteOrigin> RouteOrigins { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.RouteDestination> RouteDestinations { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SwitchedRecord> SwitchedRecords { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SsiInterlocking> SsiInterlockings { get; set; }
    /// <summary>
    /// The second ReturnEntry type, in the Navigation namespace; it must keep a property name
    /// different from ReturnEntries or both types would be mapped to the same default table name.
    /// </summary>
    public DbSet<Domain.Entities.Infrastructure.Navigation.ReturnEntry> NavigatioReturnEntries { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LineSpeedProfile> LineSpeedProfiles { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LineSpeedCategory> LineSpeedCategories { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SubdividerReturn> SubdividerReturns { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SoleJunctionPoint> SoleJunctionPoints { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.DetectionZone> DetectionZones { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.RandomOohParameters> RandomOohParameters { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.RandomOohResult> RandomOohResults { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.OrganisationalPlanning.ServicePattern> ServicePatterns { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.DetectionSection> DetectionSections { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LoopsStation> LoopsStations { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ReturnTrafficTypeRecord> ReturnTrafficTypeRecords { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.PowerUpLimits> PowerUpLimits { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.ApproachControl> ApproachControls { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.StationLoopsMapping> StationLoopsMappings { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.TrackCircuitDetectionMapping> TrackCircuitDetectionMappings { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.SectionUpgradeAssetSubstitute> SectionUpgradeAssetSubstitutes { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.DetectionCircuit> DetectionCircuits { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LayoutBaseline> LayoutBaselines { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LayoutChangePropagation> LayoutChangePropagations { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LayoutSectionScopeOverride> LayoutSectionScopeOverrides { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.LayoutSectionPhaseOverride> LayoutSectionPhaseOverrides { get; set; }
    public DbSet<Domain.Entities.Infrastructure.Navigation.PredecessorSuccessorMapping> PredecessorSuccessorMappings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.Keplergx.MilestoneAssertion> KeplergxMilestoneAssertions { get; set; }
    // ── Extension: Phase 1 RailRoad entity catch-up (CR-RRO-2026-06-Q) ───────────────
    public DbSet<NorraTia.Domain.Entities.RailRoad.InfrastructureAsset> InfrastructureAssets { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.SignallingEquipment> SignallingEquipments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.IntraDepot> IntraDepots { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.SpecialEquipment> SpecialEquipments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.RailServicing> RailServicings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.RailWeldStandard> RailWeldStandards { get; set; }
    /// <summary>
    /// The RailRoad BrakeSystem, separate from the Transport BrakeSystem mapped as BrakeSystems; EF
    /// names entity types by their full CLR names, so the two coexist, and the different property
    /// names give them separate default tables.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailRoad.BrakeSystem> RailRoadBrakeSystems { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.BrakeEquipment> BrakeEquipments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.Coupler> Couplers { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.WagonLoadLimit> WagonLoadLimits { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.CoupledConfiguration> CoupledConfigurations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.CheckFare> CheckFares { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.ComponentAssembly> ComponentAssemblies { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.EmergencyContingency> EmergencyContingencies { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.NationalOperatingProcedure> NationalOperatingProcedures { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.LocalOperatingProcedure> LocalOperatingProcedures { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OrganisationalPlanning> OrganisationalPlannings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.StandardCoding> StandardCodings { get; set; }
    // ── Extension: CR-RRO-2026-06-T (timetable reconciliation) ─────────────────
    public DbSet<NorraTia.Domain.Entities.RailRoad.RrPerformanceReview> RrPerformanceReviews { get; set; }
    // ── Extension: CR-RRO-2026-06-F (operating-data tier) ──
    public DbSet<NorraTia.Domain.Entities.RailRoad.Locomotive> RrLocomotives { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.Driver> RrDrivers { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.InternationalPool> InternationalPools { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.InternationalPoolLocomotive> InternationalPoolLocomotives { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.InternationalStock> InternationalStocks { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.DivisionalStock> DivisionalStocks { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OperationalCrew> OperationalCrews { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OperationalDuty> OperationalDuties { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.LineCategoryEnvelope> LineCategoryEnvelopes { get; set; }
    // ── Extension: CR-RRO-2026-06-B ──
    public DbSet<NorraTia.Domain.Entities.RailRoad.AxleMapping> AxleMappings { get; set; }
    /// <summary>
    /// RailRoad has its own DielectricSeparation type, alongside the Navigation one mapped as
    /// DielectricSeparations; the RailRoad prefix stops the two sets from colliding on property or
    /// table name.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailRoad.DielectricSeparation> RailRoadDielectricSeparations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.ImpactCoupling> ImpactCouplings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OccurrenceMitigation> OccurrenceMitigations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.PrimarySecondaryStation> PrimarySecondaryStations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.SketchExchangeArea> SketchExchangeAreas { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.StationExchange> StationExchanges { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.SubstationLoading> SubstationLoadings { get; set; }
    // ── Extension: CR-RRO-2026-06-C ──
    public DbSet<NorraTia.Domain.Entities.RailRoad.OdPair> OdPairs { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.SlotConflictGraph> SlotConflictGraphs { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OperationalDemand> OperationalDemands { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.OperationalDemandVariant> OperationalDemandVariants { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.HeadwayRatePoint> HeadwayRatePoints { get; set; }

    public DbSet<NorraTia.Domain.Entities.RailCommand.DivisionLinkMapping> DivisionLinkMappings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.DivisionLinkAllocation> DivisionLinkAllocations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.RecommendationOutcomeLabel> RecommendationOutcomeLabels { get; set; }
    public DbSet<NorraTia.Domain.Entities.Civil.CivilPathMapping> CivilPathMappings { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.ElectrificationSection> ElectrificationSections { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.SubstationFeed> SubstationFeeds { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.SubstationFeedAttachment> SubstationFeedAttachments { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.FeedBreakContention> FeedBreakContentions { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.GpsEnergyReconciliation> GpsEnergyReconciliations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.CycleTimeStretch> CycleTimeStretches { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.LottaglioRow> LottaglioRows { get; set; }
    public DbSet<NorraTia.Domain.Entities.Civil.Alignment.RailAlignment> RailAlignments { get; set; }
    public DbSet<NorraTia.Domain.Entities.Civil.Alignment.RailArcSegment> RailArcSegments { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.GbrttDerivedRecord> GbrttDerivedRecords { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.LowPdsmEntry> LowPdsmEntries { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.ConditionalOverlay> ConditionalOverlays { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.GeoRouteSegmentNegotiation> GeoRouteSegmentNegotiations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.SsiMutation> SsiMutations { get; set; }
    /// <summary>
    /// GeoRouteSegment lives in RailRoad while the negotiations that sit with it in the list are in
    /// the Ssi signalling namespace; each set is written with its full namespace, so moving a type
    /// means updating that path here.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailRoad.GeoRouteSegment> GeoRouteSegments { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.MultiStationOverlap> MultiStationOverlaps { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.MimicLayoutSnapshot> MimicLayoutSnapshots { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.OverlapNegotiation> OverlapNegotiations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.SignalClearanceDecision> SignalClearanceDecisions { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.SsiAllocationAuditTrail> SsiAllocationAuditTrails { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Detections.Detection> Detections { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.TooAggressiveBroadcastTrap> TooAggressiveBroadcastTraps { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.InsufficientNoticeTrap> InsufficientNoticeTraps { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.MultipleAccessTouchwayFinding> MultipleAccessTouchwayFindings { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Signalling.Ssi.LowPdsmContestation> LowPdsmContestations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Customer.CustomerProjection> CustomerProjections { get; set; }
    public DbSet<NorraTia.Domain.Entities.Customer.PassengerJourneyStep> PassengerJourneySteps { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.Monitoring.Consignment> Consignments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.Monitoring.OperationalAlert> OperationalAlerts { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.TrackHealth.StressComputation> StressComputations { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailRoad.TrackHealth.TrackHealthScore> TrackHealthScores { get; set; }
    public DbSet<NorraTia.Domain.Entities.Civil.WORecord> WORecords { get; set; }
    public DbSet<NorraTia.Domain.Entities.Customer.NetworkRailJourney> NetworkRailJourneys { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.QxrTrainStop> QxrTrainStops { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.TractionSupply> TractionSupplies { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.TractionSupplyInterfaceEvidence> TractionSupplyInterfaceEvidences { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.LightForecast> LightForecasts { get; set; }
    public DbSet<NorraTia.Domain.Entities.Infrastructure.Catenary.TractionForecast> TractionForecasts { get; set; }
    public DbSet<NorraTia.Domain.Entities.Operations.PowerPlan> PowerPlans { get; set; }
    /// <summary>
    /// The last DbSet in the list; any new entity needs its own set here, or a configuration class
    /// or builder.Entity call, before EF will include it in the model and in migrations.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Sim.SimWorksheetState> SimWorksheetStates { get; set; }

    /// <summary>
    /// Used when only options are supplied: neither service is assigned, so both stay null, and the
    /// context is not headless.
    /// </summary>
    public TenantDbContext(DbContextOptions<TenantDbContext> options) : base(options)
    {
        // Stated outright though false is the default value for bool, so every constructor sets
        // the flag on purpose.
        _isHeadless = false;
    }

    public TenantDbContext(DbContextOptions<TenantDbContext> options, ICurrentUserService currentUserService, IDomainEventService domainEventService) : base(options)
    {
        // Both collaborators come in together from the container; this is the only constructor
        // that sets the domain event service.
        _currentUserService = currentUserService;
        _domainEventService = domainEventService;
        _isHeadless = false;
    }

    /// <summary>
    /// Headless-path constructor: supplies the current user service but bypasses domain-event publishing.
    /// <see cref="NullDomainEventService"/> serves as the no-op <see cref="IDomainEventService"/>.
    /// </summary>
    public TenantDbContext(DbContextOptions<TenantDbContext> options, ICurrentUserService currentUserService, bool isHeadless) : base(options)
    {
        _currentUserService = currentUserService;
        // The flag comes from the caller rather than being forced to true, so this constructor can
        // build either mode while still holding a current user service.
        _isHeadless = isHeadless;
    }

    /// <summary>
    /// DesignTime-path constructor used by <see cref="NorraTia.Infrastructure.Data.DesignTime.TenantDbContextFactory"/>.
    /// Provides no <see cref="ICurrentUserService"/> — audit columns (CreatedBy etc.) stay null.
    /// </summary>
    public TenantDbContext(DbContextOptions<TenantDbContext> options, bool designTime) : base(options)
    {
        // The design-time path marks the context headless and assigns neither service, so anything
        // that reads them finds null.
        _isHeadless = true;
    }

    /// <summary>
    /// Runs for every context instance after its options are set. It adds no provider, so the
    /// options given to the constructor must already name one.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // ConfigureWarnings adds to any warning settings already in the options; it does not
        // replace them.
        optionsBuilder.ConfigureWarnings(warnings =>
        {
            // Ignoring this event means EF stays silent when it finds an ambient
            // System.Transactions transaction during relational work, so code running inside a
            // TransactionScope does not produce that warning.
            warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.RelationalEventId.AmbientTransactionWarning);
            // Ignoring this event stops EF from reporting the case where many internal service
            // providers are created, which happens when contexts are built with many different
            // option sets during one process run.
            warnings.Ignore(Microsoft.EntityFrameworkCore.Diagnostics.CoreEventId.ManyServiceProvidersCreatedWarning);
        });
    }

    /// <summary>
    /// EF builds the model once per context type and caches it for later instances. Nothing here
    /// reads the constructor fields, which keeps headless and normal instances on the same model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        // Runs first so Identity's default tables, keys and indexes exist before the user mapping
        // below renames and extends them; called later, it would reapply Identity's defaults over
        // the settings made here.
        base.OnModelCreating(builder);

        // AdminAlert is configured before ApplyConfigurationsFromAssembly, so a configuration
        // class for the same type in this assembly would run after this block and win on any
        // setting both of them touch.
        builder.Entity<AdminAlert>(entity =>
        {
            // The table name is given with no schema; the TableBuilder overloads below add
            // constraints to this same table without renaming it.
            entity.ToTable("AdminAlerts");
            entity.HasKey(e => e.Id);

            // Twenty characters easily hold the longest value the Source check allows,
            // 'SecurityEvent' at thirteen, so the length and the check must be changed together
            // when a new source is added.
            entity.Property(e => e.Source)
                .IsRequired()
                .HasMaxLength(20);

            // SourceId is optional and not tied to any key; with Source it names the record an
            // alert came from, and the composite index below supports looking that pair up.
            entity.Property(e => e.SourceId)
                .HasMaxLength(255);

            // Required, and limited to the four names in the Severity check; the longest,
            // 'Critical' and 'Warning', need eight and seven characters, well inside twenty.
            entity.Property(e => e.Severity)
                .IsRequired()
                .HasMaxLength(20);

            // Title is required, so saving an alert with a null Title fails at the database.
            entity.Property(e => e.Title)
                .IsRequired()
                .HasMaxLength(500);

            entity.Property(e => e.Description)
                .HasMaxLength(8000);

            // RouteAction and RouteRole are optional strings; the limits here are the only rules
            // the model puts on them.
            entity.Property(e => e.RouteAction)
                .HasMaxLength(2000);

            entity.Property(e => e.RouteRole)
                .HasMaxLength(100);

            // M-AUDIT-N — strengthen with CHECK constraints per RFI pattern.
            // Note: the EF Core `ToTable("AdminAlerts")` does not pass a schema, so CheckConstraint resolves to the model default (dbo).
            entity.ToTable(t => t.HasCheckConstraint("CK_AdminAlerts_Source", "[Source] IN ('Incident', 'SecurityEvent', 'AuditEvent')"));
            // The database rejects any Severity outside the four listed names; a value such as
            // 'Debug' makes SaveChanges fail with a constraint error rather than being stored.
            entity.ToTable(t => t.HasCheckConstraint("CK_AdminAlerts_Severity", "[Severity] IN ('Critical', 'Error', 'Warning', 'Info')"));

            // A global filter for soft delete: every LINQ query on AdminAlerts through this
            // context skips rows whose DeletedAt is set, unless the query calls
            // IgnoreQueryFilters.
            entity.HasQueryFilter(a => a.DeletedAt == null);
            // Each of these indexes carries the same DeletedAt IS NULL filter as the query filter,
            // so it only holds rows that normal queries can return; the filter text is raw SQL and
            // must match the real column name.
            entity.HasIndex(e => e.IsRead)
                .HasFilter("[DeletedAt] IS NULL");
            // Supports listing live alerts by creation time; soft-deleted alerts are left out of
            // the index as above.
            entity.HasIndex(e => e.CreatedAt)
                .HasFilter("[DeletedAt] IS NULL");
            // Composite on Source then SourceId, so a lookup by Source alone can also use it, but
            // a lookup by SourceId alone cannot seek on it.
            entity.HasIndex(e => new { e.Source, e.SourceId })
                .HasFilter("[DeletedAt] IS NULL");

            // Schema-name guard: this entity sets ToTable() with no schema argument.
            // Operators using ApplyTenantSchema to deploy the prototype.* schema for
            // a per-tenant data-sandbox database must verify that AdminAlerts is
            // reachable from prototype.* or whatever schema they expect.
            entity.HasAnnotation("TODO(schema_mgmt)", "AdminAlerts has no explicit schema — sandbox-tenant deployments writing prototype.* will silently fail on DDL.");
        });

        // Scans this assembly for IEntityTypeConfiguration classes and applies each one. Because
        // this runs before the inline blocks below, a setting made below for the same entity and
        // facet overrides what a configuration class set.
        builder.ApplyConfigurationsFromAssembly(Assembly.GetExecutingAssembly());

        // Identity's base mapping puts users in AspNetUsers; this ToTable after the base call
        // moves them to a table named Users.
        builder.Entity<ApplicationUser>(entity =>
        {
            entity.ToTable("Users");
            // Soft delete for users: every LINQ query on ApplicationUser through this context
            // leaves out users whose DeletedAt is set, unless it calls IgnoreQueryFilters.
            entity.HasQueryFilter(u => u.DeletedAt == null);
            // These caps on Identity's stamp and hash columns apply to the Users table only; a
            // stored value longer than 256 characters fails on save.
            entity.Property(u => u.PasswordHash).HasMaxLength(256);
            entity.Property(u => u.SecurityStamp).HasMaxLength(256);
            entity.Property(u => u.ConcurrencyStamp).HasMaxLength(256);
            // Phone numbers are limited to twenty characters, so longer formatted numbers must be
            // shortened before they are saved.
            entity.Property(u => u.PhoneNumber).HasMaxLength(20);
            // Database defaults for rows inserted outside EF. On EF inserts, a bool left at false
            // is omitted and the database fills in false, so the stored result is the same either
            // way.
            entity.Property(u => u.PhoneNumberConfirmed).HasDefaultValue(false);
            entity.Property(u => u.TwoFactorEnabled).HasDefaultValue(false);
            // AccessFailedCount starts at zero in the database as well, so a row added by a script
            // also starts with no failed attempts.
            entity.Property(u => u.AccessFailedCount).HasDefaultValue(0);
            entity.Property(u => u.LockoutEnabled).HasDefaultValue(false);
            // LastActive is nullable, so a user who has never been active keeps NULL instead of a
            // placeholder date.
            entity.Property(u => u.LastActive).IsRequired(false);
            // The filter leaves users with a NULL LastActive out of the index, so only users with
            // a recorded time take up space in it.
            entity.HasIndex(u => u.LastActive).HasFilter("LastActive IS NOT NULL");
        });

        // A second Entity call for the same type adds to the configuration above rather than
        // replacing it; both blocks together make up the user mapping.
        builder.Entity<ApplicationUser>(entity =>
        {
            entity.Property(u => u.RegionCode).HasMaxLength(20);
            entity.Property(u => u.DepartmentCode).HasMaxLength(20);
            entity.Property(u => u.RailwayDivision).HasMaxLength(100);
        });

        // ── Prototype reference data ─────────────────────────────────────────
        builder.Entity<PrototypeCompany>(entity =>
        {
            // Prototype reference tables live in the prototype schema; with no explicit key, the
            // key comes from EF conventions or a configuration class.
            entity.ToTable("Companies", "prototype");
            entity.Property(e => e.Name).HasMaxLength(255).IsRequired();
            entity.Property(e => e.ShortName).HasMaxLength(100);
            entity.Property(e => e.CompanyType).HasMaxLength(50);
            entity.Property(e => e.Headquarters).HasMaxLength(255);
            // URL columns in this model are capped at 2048 characters; a longer URL fails on save
            // rather than being cut short.
            entity.Property(e => e.WikipediaUrl).HasMaxLength(2048);
        });

        builder.Entity<PrototypeEra>(entity =>
        {
            // Eras also sit in the prototype schema; Name is required with at most 100 characters.
            entity.ToTable("Eras", "prototype");
            entity.Property(e => e.Name).HasMaxLength(100).IsRequired();
        });

        // ── Model catalogue ──────────────────────────────────────────────────
        builder.Entity<ModelManufacturer>(entity =>
        {
            // Model catalogue tables live in the model schema, apart from the prototype tables.
            entity.ToTable("Manufacturers", "model");
            entity.Property(e => e.Name).HasMaxLength(255).IsRequired();
            entity.Property(e => e.ShortName).HasMaxLength(50);
            entity.Property(e => e.Country).HasMaxLength(100);
            entity.Property(e => e.WebsiteUrl).HasMaxLength(2048);
            entity.Property(e => e.LogoUrl).HasMaxLength(2048);
            entity.Property(e => e.QualityTier).HasMaxLength(50);
            // A unique index, so two manufacturers with the same Name cannot both be saved; the
            // second insert fails at the database.
            entity.HasIndex(e => e.Name).IsUnique();
        });

        builder.Entity<ModelProductLine>(entity =>
        {
            entity.ToTable("ProductLines", "model");
            entity.Property(e => e.Name).HasMaxLength(255).IsRequired();
            entity.Property(e => e.QualityTier).HasMaxLength(50);
            // Deleting a manufacturer deletes its product lines in the database as well.
            entity.HasOne(e => e.Manufacturer)
                  .WithMany(m => m.ProductLines)
                  .HasForeignKey(e => e.ManufacturerId)
                  .OnDelete(DeleteBehavior.Cascade);
        });

        // A product has two routes back to a manufacturer: directly, and through its product line.
        // The delete rules below set which route cascades.
        builder.Entity<ModelProduct>(entity =>
        {
            entity.ToTable("Products", "model");
            entity.Property(e => e.Sku).HasMaxLength(50);
            entity.Property(e => e.Name).HasMaxLength(500).IsRequired();
            entity.Property(e => e.ProductType).HasMaxLength(50);
            entity.Property(e => e.Scale).HasMaxLength(10);
            entity.Property(e => e.RoadName).HasMaxLength(100);
            entity.Property(e => e.RoadNumber).HasMaxLength(50);
            entity.Property(e => e.Era).HasMaxLength(50);
            // Precision 10 with scale 2 stores prices up to 99,999,999.99; a third decimal place
            // is rounded by the database.
            entity.Property(e => e.Msrp).HasPrecision(10, 2);
            // Precision 3 with scale 2 keeps one whole digit, so ratings from 0.00 up to 9.99,
            // such as 4.67, fit.
            entity.Property(e => e.AverageRating).HasPrecision(3, 2);
            entity.Property(e => e.ImageUrl).HasMaxLength(2048);
            entity.Property(e => e.ManufacturerUrl).HasMaxLength(2048);
            // Deleting a manufacturer removes its products directly through this cascade.
            entity.HasOne(e => e.Manufacturer)
                  .WithMany(m => m.Products)
                  .HasForeignKey(e => e.ManufacturerId)
                  .OnDelete(DeleteBehavior.Cascade);
            // If this relationship cascaded too, SQL Server would see two cascade paths from
            // Manufacturers to Products and refuse the foreign key. With NoAction, the database
            // rejects deleting a product line that still has products pointing at it.
            entity.HasOne(e => e.ProductLine)
                  .WithMany(p => p.Products)
                  .HasForeignKey(e => e.ProductLineId)
                  .OnDelete(DeleteBehavior.NoAction);
            // Neither index is unique, so several products may share a Sku or a RoadName; the
            // indexes only speed up lookups.
            entity.HasIndex(e => e.Sku);
            entity.HasIndex(e => e.RoadName);
        });

        builder.Entity<Domain.Entities.Model.ModelReview>(entity =>
        {
            entity.ToTable("Reviews", "model");
            entity.Property(e => e.Title).HasMaxLength(255);
            // Reviews go with their product: deleting the product deletes its reviews.
            entity.HasOne(e => e.Product)
                  .WithMany(p => p.Reviews)
                  .HasForeignKey(e => e.ProductId)
                  .OnDelete(DeleteBehavior.Cascade);
            // Restrict with no inverse navigation: a Source row cannot be deleted while any review
            // still references it, and the Source type carries no list of its reviews.
            entity.HasOne(e => e.Source)
                  .WithMany()
                  .HasForeignKey(e => e.SourceId)
                  .OnDelete(DeleteBehavior.Restrict);
        });

        builder.Entity<ModelRetailer>(entity =>
        {
            entity.ToTable("Retailers", "model");
            entity.Property(e => e.Name).HasMaxLength(255).IsRequired();
            entity.Property(e => e.WebsiteUrl).HasMaxLength(2048);
            entity.Property(e => e.Country).HasMaxLength(100);
        });

        builder.Entity<ModelProductAvailability>(entity =>
        {
            entity.ToTable("ProductAvailability", "model");
            // Same precision as Msrp, so availability prices range up to 99,999,999.99 with two
            // decimal places.
            entity.Property(e => e.Price).HasPrecision(10, 2);
            entity.Property(e => e.Url).HasMaxLength(2048);
            // Availability rows go when their product is deleted, and also when their retailer is
            // deleted, as in the next relationship.
            entity.HasOne(e => e.Product)
                  .WithMany(p => p.Availability)
                  .HasForeignKey(e => e.ProductId)
                  .OnDelete(DeleteBehavior.Cascade);
            entity.HasOne(e => e.Retailer)
                  .WithMany(r => r.Availability)
                  .HasForeignKey(e => e.RetailerId)
                  .OnDelete(DeleteBehavior.Cascade);
            // At most one availability row per product and retailer pair; saving a second row for
            // the same pair fails on the unique index.
            entity.HasIndex(e => new { e.ProductId, e.RetailerId }).IsUnique();
        });

        // ── RC-Phase-1: LayoutGraphNode ──────────────────────────────────────
        builder.Entity<LayoutGraphNode>(entity =>
        {
            // The enum is stored as its member name in a string column of up to fifty characters,
            // so renaming a member leaves existing rows with a name that no longer converts, while
            // reordering members does no harm.
            entity.Property(e => e.NodeType)
                .HasConversion<string>()
                .HasMaxLength(50);

            // The database default is 'Idle'. On insert EF leaves the column out when the value
            // equals the enum's CLR default, its zero member, and the database then stores Idle.
            entity.Property(e => e.OperationalStatus)
                .HasConversion<string>()
                .HasMaxLength(50)
                .HasDefaultValue(OperationalStatus.Idle);

            // Kept on the default mapping; the filtered index below refers to [DivisionId] and
            // [DeletedAt] by raw SQL text, so both columns must exist on this table under those
            // names, or creating the index fails.
            entity.Property(e => e.DivisionId);

            // Filtered index on DivisionId — covers 'give me all nodes in division X'.
            // SQL Server creates this as an INCLUDE-free non-clustered filtered
            // index; the WHERE clause means rows with DivisionId IS NULL (the
            // orphan applier in Step 3 hasn't run yet) are excluded entirely.
            entity.HasIndex(e => e.DivisionId)
                  .HasFilter("[DeletedAt] IS NULL AND [DivisionId] IS NOT NULL");
        });

        // ── RC-Phase-1: LayoutGraphEdge ──────────────────────────────────────
        builder.Entity<LayoutGraphEdge>(entity =>
        {
            // Length limits for the edge's text fields; port names are capped at fifty characters
            // each.
            entity.Property(e => e.GeometryType).HasMaxLength(20);
            entity.Property(e => e.TrackClass).HasMaxLength(50);
            entity.Property(e => e.ManufacturerPartCode).HasMaxLength(100);
            entity.Property(e => e.SourcePortName).HasMaxLength(50);
            entity.Property(e => e.TargetPortName).HasMaxLength(50);

            // Stored as the enum's numeric value in a tinyint column, unlike the string
            // conversions nearby, so reordering or renumbering TransportMode members changes what
            // existing rows mean.
            entity.Property(e => e.TransportMode)
                .HasConversion<byte>()
                .HasDefaultValue(TransportMode.Rail);

            // Same rule as on the node: stored by name, with 'Idle' as the database default when
            // the value is left at the enum's zero member on insert.
            entity.Property(e => e.OperationalStatus)
                .HasConversion<string>()
                .HasMaxLength(50)
                .HasDefaultValue(OperationalStatus.Idle);
        });

        // ── RC-Phase-1: HardwareBinding ──────────────────────────────────────
        builder.Entity<HardwareBinding>(entity =>
        {
            // TargetType is stored by name, so a binding's target kind can be read in the database
            // as text.
            entity.Property(e => e.TargetType)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-1: CommodityAssignment ──────────────────────────────────
        builder.Entity<CommodityAssignment>(entity =>
        {
            // Direction is stored by its enum member name with a fifty-character limit.
            entity.Property(e => e.Direction)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-1: OperationsEvent ──────────────────────────────────────
        builder.Entity<OperationsEvent>(entity =>
        {
            // EventType is stored as text, so renaming an EventType member breaks existing rows
            // that hold the old name.
            entity.Property(e => e.EventType)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-1: OperationsVariable ───────────────────────────────────
        builder.Entity<OperationsVariable>(entity =>
        {
            // VariableType is stored by its enum member name, limited to fifty characters.
            entity.Property(e => e.VariableType)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-1: MeshNode ─────────────────────────────────────────────
        builder.Entity<MeshNode>(entity =>
        {
            // Role is stored by its enum member name, limited to fifty characters.
            entity.Property(e => e.Role)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-1: PowerDistrict ────────────────────────────────────────
        builder.Entity<PowerDistrict>(entity =>
        {
            // DeviceType is stored by name, so each enum member name must fit in fifty characters
            // to be saved.
            entity.Property(e => e.DeviceType)
                .HasConversion<string>()
                .HasMaxLength(50);
        });

        // ── RC-Phase-2: SwitchboardCell ──────────────────────────────────────
        builder.Entity<SwitchboardCell>(entity =>
        {
            // Band is stored as a tinyint holding the numeric value of the enum, matching the Band
            // conversion on SwitchboardElementType below.
            entity.Property(e => e.Band)
                .HasConversion<byte>();

            // Only twenty characters for the member name, shorter than the fifty used elsewhere,
            // so each TrackClass name must stay within twenty characters or saving fails.
            entity.Property(e => e.TrackClass)
                .HasConversion<string>()
                .HasMaxLength(20);

            // Links each cell to an element type by ElementTypeId without a navigation property on
            // either side. Restrict means an element type still used by any cell cannot be
            // deleted.
            entity.HasOne<SwitchboardElementType>()
                  .WithMany()
                  .HasForeignKey(e => e.ElementTypeId)
                  .OnDelete(DeleteBehavior.Restrict);

            // Kept on the default mapping; like the node index, the filtered index below refers to
            // [DivisionId] and [DeletedAt] by name, so both columns must exist on the cell table.
            entity.Property(e => e.DivisionId);

            // Filtered index on DivisionId — covers 'give me all switchboard
            // cells in division X' for the simulator's per-divisional surface.
            entity.HasIndex(e => e.DivisionId)
                  .HasFilter("[DeletedAt] IS NULL AND [DivisionId] IS NOT NULL");

            // RC-Phase-3: AspectParadigm override per cell.
            entity.Property(e => e.AspectParadigmOverride)
                  .HasConversion<string>()
                  .HasMaxLength(20);
        });

        // ── ElementType ────────────────────────────────────────────────────
        builder.Entity<SwitchboardElementType>(entity =>
        {
            // Named ElementTypes rather than after its DbSet, SwitchboardElementTypes, and given
            // no schema; this ToTable call decides the table name.
            entity.ToTable("ElementTypes");
            entity.HasKey(e => e.Id);

            entity.Property(e => e.Code).HasMaxLength(50);

            // Band is stored as tinyint here too, so a cell and its element type hold the same
            // numeric band values.
            entity.Property(e => e.Band)
                .HasConversion<byte>();

            // A unique index on Code: no two element types may share a code, and on SQL Server
            // only one row may hold a NULL Code if the column allows it.
            entity.HasIndex(e => e.Code).IsUnique();
        });
    }
}
