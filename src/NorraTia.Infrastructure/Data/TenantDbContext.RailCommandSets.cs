/*
 * Declares, as one part of the tenant database context, the Entity Framework Core entity sets for
 * outreach, content, engagement, research, rules, prototype and model catalogs, panels, operations
 * sessions, hardware and telemetry. Queries and SaveChanges for all of them therefore run through
 * a single TenantDbContext instance, whose Identity base uses Guid keys. Most sets are get/set
 * auto-properties that EF Core assigns when the context is constructed. The lookup and telemetry
 * sets at the end are read-only properties that call Set<T>() on each access. Any other part of
 * this partial class that names a base class or interface must name the same ones.
 */
using System;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Identity;

namespace NorraTia.Infrastructure.Data;
using NorraTia.Domain.Entities.PanelPro.Automation;

public partial class TenantDbContext : IdentityDbContext<ApplicationUser, IdentityRole<Guid>, Guid>, IApplicationDbContext
{
    /// <summary>
    /// Each outreach set has a public setter, which is what lets EF Core assign an instance while
    /// the context is being constructed. Without a setter the property would stay null, unless it
    /// is rewritten as a Set&lt;T&gt;() accessor like the ones near the end of the class.
    /// </summary>
    public DbSet<DppOutreachCampaign> DppOutreachCampaigns { get; set; }
    public DbSet<DppOutreachSequence> DppOutreachSequences { get; set; }
    public DbSet<DppOutreachSequenceStep> DppOutreachSequenceSteps { get; set; }
    public DbSet<DppOutreachContact> DppOutreachContacts { get; set; }
    public DbSet<DppOutreachActivity> DppOutreachActivities { get; set; }

    /// <summary>
    /// Sync logs, webhook events and background jobs use short type names. Like the Dpp sets around
    /// them, they compile only while exactly one visible namespace declares each name. A second
    /// imported namespace with the same type name makes the reference ambiguous.
    /// </summary>
    public DbSet<DppSyncLog> DppSyncLogs { get; set; }
    public DbSet<DppWebhookEvent> DppWebhookEvents { get; set; }
    public DbSet<DppBackgroundJob> DppBackgroundJobs { get; set; }

    // DPP Content Generation
    public DbSet<DppGenerationJob> DppGenerationJobs { get; set; }
    public DbSet<DppGenerationResult> DppGenerationResults { get; set; }
    public DbSet<DppConfiguration> DppConfigurations { get; set; }
    /// <summary>
    /// This property has the same name as its entity type, which C# allows. Inside this class a
    /// bare DppSystemSettings means the property when used as a value and the type when used as a
    /// type name.
    /// </summary>
    public DbSet<DppSystemSettings> DppSystemSettings { get; set; }
    public DbSet<DppContentPillar> DppContentPillars { get; set; }
    
    // DPP Engagement Management
    public DbSet<DppEngagementMetrics> DppEngagementMetrics { get; set; }
    public DbSet<DppInboxConversation> DppInboxConversations { get; set; }
    public DbSet<DppInboxMessage> DppInboxMessages { get; set; }
    public DbSet<DppInboxLabel> DppInboxLabels { get; set; }
    public DbSet<DppMessageTemplate> DppMessageTemplates { get; set; }
    public DbSet<DppAutoResponse> DppAutoResponses { get; set; }
    public DbSet<DppListeningQuery> DppListeningQueries { get; set; }
    public DbSet<DppListeningMention> DppListeningMentions { get; set; }
    public DbSet<DppCompetitor> DppCompetitors { get; set; }
    public DbSet<DppCompetitorAccount> DppCompetitorAccounts { get; set; }
    /// <summary>
    /// Same pattern as the settings set: property and entity type share the name
    /// DppCompetitorMetrics, so reading it as a value inside this class gets the set, not the type.
    /// </summary>
    public DbSet<DppCompetitorMetrics> DppCompetitorMetrics { get; set; }
    public DbSet<DppChatbotConfig> DppChatbotConfigs { get; set; }
    public DbSet<DppChatbotConversation> DppChatbotConversations { get; set; }
    public DbSet<DppApprovalWorkflow> DppApprovalWorkflows { get; set; }
    public DbSet<DppApprovalRequest> DppApprovalRequests { get; set; }
    public DbSet<DppApprovalAction> DppApprovalActions { get; set; }

    // Research and Intelligence Bundle Polish
    public DbSet<NorraTia.Domain.Entities.Research.ResearchSource> ResearchSources { get; set; }
    /// <summary>
    /// Research entities are written with their full namespace, so they need no using directive and
    /// cannot clash with a similarly named type from an imported namespace.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Research.ResearchFact> ResearchFacts { get; set; }
    public DbSet<NorraTia.Domain.Entities.Research.ResearchPhoto> ResearchPhotos { get; set; }
    public DbSet<NorraTia.Domain.Entities.Research.ResearchDocument> ResearchDocuments { get; set; }
    public DbSet<NorraTia.Domain.Entities.Research.ResearchExternalLink> ResearchExternalLinks { get; set; }
    public DbSet<NorraTia.Domain.Entities.Research.ResearchEntitySummary> ResearchEntitySummaries { get; set; }

    // Rule-Source Retrieval
    public DbSet<RuleSourceDocument> RuleSourceDocuments { get; set; }
    /// <summary>
    /// Rule-source sets use short names, so RuleSourceDocument and its siblings must stay reachable
    /// through a using directive or an enclosing namespace. Moving one of them to another namespace
    /// stops this file compiling until the reference is qualified or imported.
    /// </summary>
    public DbSet<RuleSourceSection> RuleSourceSections { get; set; }
    public DbSet<RuleSourceCitation> RuleSourceCitations { get; set; }
    public DbSet<RuleSourceRetrieval> RuleSourceRetrievals { get; set; }

    // The System of Rules
    public DbSet<SystemRulebook> SystemRulebooks { get; set; }
    public DbSet<SystemRule> SystemRules { get; set; }
    public DbSet<LayoutRulesetBinding> LayoutRulesetBindings { get; set; }

    // Rule Override Mode
    public DbSet<NorraTia.Domain.Entities.RailCommand.RuleOverrideSession> RuleOverrideSessions { get; set; }
    /// <summary>
    /// RuleOverride and RuleOverrideSession carry the RailCommand namespace prefix because that
    /// namespace has no using directive here. Every RailCommand entity later in the file is written
    /// the same way.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.RuleOverride> RuleOverrides { get; set; }

    // On-Chain Structured Rules
    public DbSet<LayoutRule> LayoutRules { get; set; }
    public DbSet<RuleChangeEvent> RuleChangeEvents { get; set; }
    public DbSet<RuleImportPreview> RuleImportPreviews { get; set; }
    public DbSet<RuleImportAudit> RuleImportAudits { get; set; }

    // Webb Authoring Agent
    public DbSet<WebbAuthoringSession> WebbAuthoringSessions { get; set; }
    /// <summary>
    /// Webb sessions, turns and tenant usage are separate sets. Storing a turn, for example, goes
    /// through WebbAuthoringTurns, not through the session set.
    /// </summary>
    public DbSet<WebbAuthoringTurn> WebbAuthoringTurns { get; set; }
    public DbSet<TenantWebbUsage> TenantWebbUsages { get; set; }

    // Financial Era Parameters + Data Exchange Standards
    public DbSet<DataExchangeStandard> DataExchangeStandards { get; set; }
    /// <summary>
    /// FinancialEraParameters and MaintenancePolicyByEra are named exactly like their types. Under
    /// EF Core's default convention their tables take these unpluralized names unless mapping
    /// configuration sets a table name.
    /// </summary>
    public DbSet<FinancialEraParameters> FinancialEraParameters { get; set; }
    public DbSet<InspectionRule> InspectionRules { get; set; }
    public DbSet<MaintenancePolicyByEra> MaintenancePolicyByEra { get; set; }
    public DbSet<IncidentCascadeRule> IncidentCascadeRules { get; set; }
    /// <summary>
    /// Causal rules, accumulator states, overrides and firings are qualified from RailCommand,
    /// while the era and cascade sets around them use short names. The two groups therefore resolve
    /// through different namespaces.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.CausalRule> CausalRules { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.AccumulatorState> AccumulatorStates { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.CausalRuleOverride> CausalRuleOverrides { get; set; }
    /// <summary>
    /// Unless mapping configuration names a table, EF Core takes the table name from the DbSet
    /// property. This entity's default table is therefore CausalRuleFiringLog, not a name built
    /// from CausalRuleFiring.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.CausalRuleFiring> CausalRuleFiringLog { get; set; }
    public DbSet<NpcRoleBehaviorCatalog> NpcRoleBehaviorCatalogs { get; set; }

    // Maintenance & Parts Reality Tables
    public DbSet<MaintenancePartsCatalogEntry> MaintenancePartsCatalog { get; set; }
    public DbSet<ConditionAssessment> ConditionAssessments { get; set; }
    public DbSet<EdiTradingPartner> EdiTradingPartners { get; set; }
    /// <summary>
    /// EdiTransactionLog, ShipmentLedger and RailroadFinancialState below are singular and match
    /// their type names. Renaming one of these properties changes its default table name as well.
    /// </summary>
    public DbSet<EdiTransactionLog> EdiTransactionLog { get; set; }
    public DbSet<IssSettlementBatch> IssSettlementBatches { get; set; }
    public DbSet<IssSettlementLineItem> IssSettlementLineItems { get; set; }
    public DbSet<IssSettlementLedgerSignature> IssSettlementLedgerSignatures { get; set; }
    public DbSet<ShipmentLedger> ShipmentLedger { get; set; }
    public DbSet<ShipmentEvent> ShipmentEvents { get; set; }
    public DbSet<Container> Containers { get; set; }
    public DbSet<ContainerLocation> ContainerLocations { get; set; }
    public DbSet<InterchangeAgreement> InterchangeAgreements { get; set; }
    public DbSet<InterchangeAccount> InterchangeAccounts { get; set; }
    public DbSet<RailroadFinancialState> RailroadFinancialState { get; set; }
    public DbSet<RailroadBudgets> RailroadBudgets { get; set; }
    /// <summary>
    /// Incident chains and their events are separate sets. Chain events are read and written
    /// through IncidentChainEvents, not through IncidentChains.
    /// </summary>
    public DbSet<IncidentChain> IncidentChains { get; set; }
    public DbSet<IncidentChainEvent> IncidentChainEvents { get; set; }
    public DbSet<IncidentRetrospective> IncidentRetrospectives { get; set; }
    public DbSet<RoleHierarchyComm> RoleHierarchyComms { get; set; }
    public DbSet<RailroadOrganizationalState> RailroadOrganizationalState { get; set; }

    // Continuous Learning Loop
    public DbSet<LlmUsageDaily> LlmUsageDaily { get; set; }
    /// <summary>
    /// LlmUsageDaily and NpcPersonalityDrift share their names with their types. As with the Dpp
    /// settings set, using either name as a value inside this class refers to the property.
    /// </summary>
    public DbSet<NpcPersonalityDrift> NpcPersonalityDrift { get; set; }

    // The Genesis Protocol (Hidden Memory)
    public DbSet<PrototypeEquipment> PrototypeEquipment { get; set; }
    /// <summary>
    /// These prototype equipment sets use short names, while the prototype railroad, location and
    /// related sets that follow are qualified with NorraTia.Domain.Entities.Prototype.
    /// </summary>
    public DbSet<PrototypeEquipmentAlias> PrototypeEquipmentAliases { get; set; }
    public DbSet<PrototypeMergeReview> PrototypeMergeReviews { get; set; }


    /// <summary>
    /// The fully qualified prototype railroad, location, structure, person, company and era sets
    /// need no using directive for the Prototype namespace.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeRailroad> PrototypeRailroads { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeLocation> PrototypeLocations { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeStructure> PrototypeStructures { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypePerson> PrototypePersons { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeCompany> PrototypeCompanies { get; set; }
    public DbSet<NorraTia.Domain.Entities.Prototype.PrototypeEra> PrototypeEras { get; set; }

    // The Pulse: Model Railroad Engine
    public DbSet<NorraTia.Domain.Entities.Model.ModelManufacturer> ModelManufacturers { get; set; }
    /// <summary>
    /// Model catalog entities are qualified with NorraTia.Domain.Entities.Model. Products, reviews,
    /// retailers and availability each have their own set, so each is queried independently.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Model.ModelProductLine> ModelProductLines { get; set; }
    public DbSet<NorraTia.Domain.Entities.Model.ModelProduct> ModelProducts { get; set; }
    public DbSet<NorraTia.Domain.Entities.Model.ModelReview> ModelReviews { get; set; }
    public DbSet<NorraTia.Domain.Entities.Model.ModelRetailer> ModelRetailers { get; set; }
    public DbSet<NorraTia.Domain.Entities.Model.ModelProductAvailability> ModelProductAvailabilities { get; set; }

    // PanelPro Custom Switchboards
    public DbSet<NorraTia.Domain.Entities.PanelPro.PanelDefinition> PanelDefinitions { get; set; }
    /// <summary>
    /// PanelPro panel, item, layer, template and signal definitions are qualified with their
    /// namespace, so the only PanelPro import in this file is the Automation one.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.PanelPro.PanelItem> PanelItems { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.PanelLayer> PanelLayers { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.PanelTemplate> PanelTemplates { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.SignalSystemDefinition> SignalSystemDefinitions { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.SignalAspectDefinition> SignalAspectDefinitions { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.SignalAppearanceMap> SignalAppearanceMaps { get; set; }
    public DbSet<NorraTia.Domain.Entities.PanelPro.SignalLogicRule> SignalLogicRules { get; set; }
    /// <summary>
    /// AutomationRule is the one PanelPro entity here without a prefix. It can resolve through the
    /// PanelPro.Automation using directive placed after the file-scoped namespace declaration. That
    /// placement is valid because the directive still comes before every member declaration.
    /// </summary>
    public DbSet<AutomationRule> AutomationRules { get; set; }

    // Shop/Commerce: Coupon Management
    public DbSet<NorraTia.Domain.Entities.Coupon> Coupons { get; set; }
    /// <summary>
    /// Coupon and CouponRedemption repeat the NorraTia.Domain.Entities prefix even though that
    /// namespace is imported. The prefix fixes which Coupon is meant if another visible namespace
    /// also declares one.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.CouponRedemption> CouponRedemptions { get; set; }

    // Shop/Commerce: Refund Management
    public DbSet<NorraTia.Domain.Entities.RefundRequest> RefundRequests { get; set; }

    // Operations: Physical Railroad Infrastructure
    public DbSet<NorraTia.Domain.Entities.OperationsLocation> OperationsLocations { get; set; }
    /// <summary>
    /// Operations location, track, division, subdivision and district types are written with the
    /// NorraTia.Domain.Entities prefix, the same as the coupon and refund sets above.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.OperationsTrack> OperationsTracks { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailroadDivision> RailroadDivisions { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailroadSubdivision> RailroadSubdivisions { get; set; }
    public DbSet<NorraTia.Domain.Entities.OperationsDistrict> OperationsDistricts { get; set; }

    // Layout Graph Topology
    public DbSet<NorraTia.Domain.Entities.RailCommand.LayoutGraphNode> LayoutGraphNodes { get; set; }
    /// <summary>
    /// Graph edges have their own set separate from graph nodes. Adding an edge means adding it
    /// through LayoutGraphEdges.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.LayoutGraphEdge> LayoutGraphEdges { get; set; }
    // Physical hardware bindings to topological nodes
    public DbSet<NorraTia.Domain.Entities.RailCommand.HardwareBinding> HardwareBindings { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.CommodityAssignment> CommodityAssignments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.CommodityEraValidity> CommodityEraValidities { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OperationsEvent> OperationsEvents { get; set; }

    // X4Local Multi-Master Mesh
    public DbSet<NorraTia.Domain.Entities.RailCommand.MeshSession> MeshSessions { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.MeshNode> MeshNodes { get; set; }

    // x4Local: Power districts
    public DbSet<NorraTia.Domain.Entities.RailCommand.PowerDistrict> PowerDistricts { get; set; }
    /// <summary>
    /// Power district edges are likewise stored apart from power districts, in a set of their own.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.PowerDistrictEdge> PowerDistrictEdges { get; set; }

    // Multi-User Operations & Plant Management
    public DbSet<NorraTia.Domain.Entities.RailCommand.PlantSession> PlantSessions { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OpsSession> OpsSessions { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OpsSessionParticipant> OpsSessionParticipants { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OpsJobAssignment> OpsJobAssignments { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.RoleDefinition> RoleDefinitions { get; set; }
    /// <summary>
    /// The Role type comes from the Roles namespace and is exposed as OpsRoles. By default its
    /// table is OpsRoles, separate from the Identity role table the base context maps for
    /// IdentityRole&lt;Guid&gt;.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Roles.Role> OpsRoles { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TimetableEntry> TimetableEntries { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TimetableStop> TimetableStops { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TrainOrder> TrainOrders { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TrackWarrant> TrackWarrants { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.TrackAuthority> TrackAuthorities { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.SwitchList> SwitchLists { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.SwitchMove> SwitchMoves { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OpsCarCard> OpsCarCards { get; set; }
    /// <summary>
    /// SessionScores follows the regular pattern: pluralized property name, get/set auto-property
    /// assigned by the context.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.SessionScore> SessionScores { get; set; }

    // Layout Safety + Hardware Capability
    public DbSet<NorraTia.Domain.Entities.RailCommand.LayoutSafetyConfig> LayoutSafetyConfigs { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.LayoutHardwareConnection> LayoutHardwareConnections { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.LayoutInstanceRegistration> LayoutInstanceRegistrations { get; set; }
    /// <summary>
    /// Safety violation logs, capability profiles and driver config change audits each get their
    /// own set and table, apart from the safety config and hardware connection sets.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.SafetyViolationLog> SafetyViolationLogs { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.HardwareCapabilityProfile> HardwareCapabilityProfiles { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.DriverConfigChangeAudit> DriverConfigChangeAudits { get; set; }

    // Operations Engine — Variables, Branching Engine, Puzzle Graph Templates
    public DbSet<NorraTia.Domain.Entities.RailCommand.OperationsVariable> OperationsVariables { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.BranchingRule> BranchingRules { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.PuzzleGraphTemplate> PuzzleGraphTemplates { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.OperatingModeTransition> OperatingModeTransitions { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.DiagnosticPreset> DiagnosticPresets { get; set; }
    /// <summary>
    /// BlueFlagHolds sits with the operations engine sets and is reached only through this property
    /// name in this class.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.BlueFlagHold> BlueFlagHolds { get; set; }

    // Design library + Custom Switchboards + Decoder Framework
    public DbSet<NorraTia.Domain.Entities.RailCommand.TrackLibraryPiece> TrackLibraryPieces { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardPanel> SwitchboardPanels { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardCell> SwitchboardCells { get; set; }
    /// <summary>
    /// The property is named ElementTypes rather than after its type SwitchboardElementType.
    /// Queries use ElementTypes, and by default so does the table unless mapping configuration sets
    /// a name.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.SwitchboardElementType> ElementTypes { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.UserPanelViewport> UserPanelViewports { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.DecoderProfile> DecoderProfiles { get; set; }
    public DbSet<NorraTia.Domain.Entities.RailCommand.FunctionTemplate> FunctionTemplates { get; set; }
    /// <summary>
    /// Decoder profiles, function templates and rolling stock decoders are three separate sets, all
    /// qualified from RailCommand.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.RailCommand.RollingStockDecoder> RollingStockDecoders { get; set; }

    // Avatar registry
    public DbSet<NorraTia.Domain.Entities.Casey.EraPersonaAvatar> CaseyAvatarRegistry { get; set; }
    // Lookups: Known Drivers
    public DbSet<NorraTia.Domain.Entities.Lookups.KnownDriver> KnownDrivers => Set<NorraTia.Domain.Entities.Lookups.KnownDriver>();
    /// <summary>
    /// Lookup sets are read-only expression-bodied properties. Each access calls Set&lt;T&gt;() for
    /// that entity, so the constructor has nothing to assign and callers cannot replace the
    /// property.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Lookups.KnownVendorMessageType> KnownVendorMessageTypes => Set<NorraTia.Domain.Entities.Lookups.KnownVendorMessageType>();

    // Telemetry: Driver Usage + Vendor Message Counts
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverUsageBatch> DriverUsageBatches => Set<NorraTia.Domain.Entities.Telemetry.DriverUsageBatch>();
    /// <summary>
    /// These telemetry properties have no setter, so assigning a different set to
    /// DriverUsageMonthlies, for example, does not compile. The get/set properties earlier in the
    /// class can be reassigned.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverUsageMonthly> DriverUsageMonthlies => Set<NorraTia.Domain.Entities.Telemetry.DriverUsageMonthly>();
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverUsageYearly> DriverUsageYearlies => Set<NorraTia.Domain.Entities.Telemetry.DriverUsageYearly>();
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverConfigurationEvent> DriverConfigurationEvents => Set<NorraTia.Domain.Entities.Telemetry.DriverConfigurationEvent>();
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverUsageEvent> DriverUsageEvents => Set<NorraTia.Domain.Entities.Telemetry.DriverUsageEvent>();
    /// <summary>
    /// Driver message counters follow the same Set&lt;T&gt;() pattern. Every telemetry, install,
    /// vendor profile and vendor artifact property below is read-only in the same way.
    /// </summary>
    public DbSet<NorraTia.Domain.Entities.Telemetry.DriverMessageCounter> DriverMessageCounters => Set<NorraTia.Domain.Entities.Telemetry.DriverMessageCounter>();

    // Installation identity
    public DbSet<NorraTia.Domain.Entities.Telemetry.Install> Installs => Set<NorraTia.Domain.Entities.Telemetry.Install>();

    // Per-vendor report flow-control profiles
    public DbSet<NorraTia.Domain.Entities.Telemetry.VendorReportProfile> VendorReportProfiles => Set<NorraTia.Domain.Entities.Telemetry.VendorReportProfile>();

    // Vendor artifacts
    public DbSet<NorraTia.Domain.Entities.Telemetry.VendorArtifact> VendorArtifacts => Set<NorraTia.Domain.Entities.Telemetry.VendorArtifact>();
}
