/*
 * Registers the infrastructure layer in the dependency-injection container. It adds a SQL Server
 * EF Core context, the game, economy, demand and GM services, the economy data loaders, the
 * recurring jobs and their scheduler, the Azure OpenAI clients and the background hosted services.
 * Most services are scoped, so each request or job scope gets its own instances, and they share
 * that scope's TenantDbContext. Several types are registered once as a concrete class and then
 * forwarded to more than one interface, so each of those interfaces resolves to the same instance
 * within its lifetime. Configuration problems, such as a missing OpenAI endpoint, show up only
 * when the affected service is first resolved, not while registering.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NorraTia.Application.Common;
using NorraTia.Application.Elements.LayoutLibrary;
using NorraTia.Application.FDM;
using NorraTia.Infrastructure.FDM;
using NorraTia.Application.Services.ExternalArchives;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Jobs;
using NorraTia.Application.Services;
using NorraTia.Application.Services.Demand;
using NorraTia.Application.Services.Orders;
using NorraTia.Application.Services.Servicing;
using IIntermodalProjectService = NorraTia.Application.Services.Demand.IIntermodalProjectService;
using IInterchangeMonthlyRecalcService = NorraTia.Application.Services.Demand.IInterchangeMonthlyRecalcService;
using NorraTia.Application.Behaviors;
using NorraTia.Application.Services.Economy;
using NorraTia.Application.Time;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Jobs;
using NorraTia.Infrastructure.Scheduling;
using NorraTia.Infrastructure.Security;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.ProductLookup;
using NorraTia.Infrastructure.Services.Ai;
using NorraTia.Infrastructure.Services.Ai.Heraldry;
using NorraTia.Infrastructure.Services.Ai.Heraldry.Adapters;
using NorraTia.Infrastructure.Services.Economy;
using NorraTia.Infrastructure.Services.Economy.Ingestion;
using NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders;
using NorraTia.Infrastructure.Services.Ai.Prototypes;
using NorraTia.Infrastructure.Services.Ai.Prototypes.Adapters;
using NorraTia.Infrastructure.Services.Ai.Prototypes.MatchConfirm;
using NorraTia.Infrastructure.Services.Ai.Prototypes.MatchConfirm.Adapters;
using NorraTia.Infrastructure.Services.Ai.Prototypes.Museum;
using NorraTia.Infrastructure.Services.Ai.Prototypes.SceneEffects;
using NorraTia.Infrastructure.Services.Ai.Prototypes.SceneEffects.Adapters;
using NorraTia.Infrastructure.Services.CatalogImport;
using NorraTia.Infrastructure.Services.CatalogImport.Adapters;
using NorraTia.Infrastructure.Services.PanelPro;
using NorraTia.Infrastructure.Services.PanelPro.Archive;
using NorraTia.Infrastructure.Services.PanelPro.Library;
using NorraTia.Infrastructure.Services.Provenance;
using NorraTia.Infrastructure.Services.Research;
using NorraTia.Infrastructure.Services.RoadGen;
using NorraTia.Infrastructure.Services.RoadGen.Adapters;
using NorraTia.Application.Services.Vfx;
using NorraTia.Application.Services.Digest;
using NorraTia.Application.Services.AI;
using NorraTia.Application.Services.AI.Pipelines;
using NorraTia.Application.Services.Debug;
using NorraTia.Application.Services.Debug.CaptureSources;
using NorraTia.Infrastructure.Services.Debug;
using NorraTia.Infrastructure.Services.Debug.CaptureSources;
using NorraTia.Application.Services.Voice;
using NorraTia.Application.Services.Mission;
using NorraTia.Infrastructure.Services.Voice;
using NorraTia.Application.Services.Video;
using NorraTia.Infrastructure.Services.Video;
using NorraTia.Application.Services.Person;
using NorraTia.Infrastructure.Services.Person;
using NorraTia.Infrastructure.Services.Person.Render;
using NorraTia.Application.Services.CustomScene;
using NorraTia.Infrastructure.Services.CustomScene;
using NorraTia.Application.Services.Scenery.Rendering;
using NorraTia.Infrastructure.Services.Scenery.Rendering;
using NorraTia.Application.Services.Math;
using NorraTia.Application.Services.Math.Equations;
using NorraTia.Application.Services.Codes;
using NorraTia.Infrastructure.Services.Math;
using NorraTia.Infrastructure.Services.Math.Equations;
using NorraTia.Infrastructure.Services.Codes;

namespace NorraTia.Infrastructure.Extensions;

public static partial class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds the registrations in one pass and returns the object produced by AddFDMServices, so the
    /// caller can keep configuring FDM after infrastructure is in place. The order matters only
    /// where an interface gets several registrations: enumeration yields them in registration
    /// order, and a single resolution returns the last one.
    /// </summary>
    public static FDMServiceRegistration AddInfrastructureServices(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        // Database
        services.AddDbContextFactory<TenantDbContext>(options =>
            options.UseSqlServer(configuration.GetConnectionString("DefaultConnection")));

        // Register TenantDbContext as scoped (creates new instance from factory per request)
        services.AddScoped<TenantDbContext>(sp =>
        {
            // The context factory is resolved here and a fresh context is created once per scope.
            // The container tracks the instance this delegate returns and disposes it when the
            // scope ends, so callers must not dispose it themselves.
            var factory = sp.GetRequiredService<IDbContextFactory<TenantDbContext>>();
            return factory.CreateDbContext();
        });

        // This forwards to the scoped TenantDbContext rather than creating a second one, so code
        // that asks for IApplicationDbContext and code that asks for TenantDbContext in the same
        // scope share one change tracker and one SaveChanges.
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<TenantDbContext>());

        // External auth providers
        services.AddSingleton<IPlatformSettingsCache, PlatformSettingsCache>();
        // This uses AddScoped, not a TryAdd variant. Another ITokenValidationStrategy registration
        // therefore adds a second strategy instead of replacing this one, and a single resolution
        // returns whichever was registered last.
        services.AddScoped<ITokenValidationStrategy, GoogleOidcStrategy>();
        services.AddScoped<ExternalIdentityResolver>();
        services.AddScoped<ITimezoneService, TimezoneService>();

        // Game Loop services
        services.AddScoped<IOperationsService, OperationsService>();
        // These game-loop services are scoped. Any of them whose constructor takes TenantDbContext
        // or IApplicationDbContext receives the one context of the current scope, so writes made
        // by one are visible to the others before saving.
        services.AddScoped<ILocomotiveService, LocomotiveService>();
        services.AddScoped<IYardService, YardService>();
        services.AddScoped<IShopService, ShopService>();

        // FDM services
        var fdmRegistration = services.AddFDMServices();

        // Narrative, session, configuration and economy-ingestion services are all scoped and
        // resolved per request or job scope. Any that needs a service registered further down
        // still resolves, because dependencies are looked up at resolution time and not in
        // registration order.
        services.AddScoped<INarrativeEngineService, NarrativeEngineService>();
        services.AddScoped<ISessionContextService, SessionContextService>();
        services.AddScoped<IConfigurationService, ConfigurationService>();
        services.AddScoped<IEconomyConfigurationService, EconomyConfigurationService>();
        services.AddScoped<IConfigurationDiagnosticsService, ConfigurationDiagnosticsService>();
        services.AddScoped<IEconomyDataIngestionService, EconomyDataIngestionService>();
        services.AddScoped<IEconomyValueApplier, EconomyValueApplier>();
        services.AddScoped<IEconomyLoaderAssessmentService, EconomyLoaderAssessmentService>();

        // Economy Simulation Layers
        services.AddScoped<NorraTia.Application.Services.Economy.IEpisodeClockService,
            NorraTia.Infrastructure.Services.Economy.EpisodeClockService>();
        // The economy layer interfaces and implementations are written with full namespaces, so
        // each one binds to exactly the namespace shown no matter which using directives are
        // present above.
        services.AddScoped<NorraTia.Application.Services.Economy.IWorldStateService,
            NorraTia.Infrastructure.Services.Economy.WorldStateService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IScenarioCatalogService,
            NorraTia.Infrastructure.Services.Economy.ScenarioCatalogService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IEconomicActorService,
            NorraTia.Infrastructure.Services.Economy.EconomicActorService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IShipperService,
            NorraTia.Infrastructure.Services.Economy.ShipperService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IReceiverService,
            NorraTia.Infrastructure.Services.Economy.ReceiverService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IFacilityService,
            NorraTia.Infrastructure.Services.Economy.FacilityService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IIndustryService,
            NorraTia.Infrastructure.Services.Economy.IndustryService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IEconomyJobService,
            NorraTia.Infrastructure.Services.Economy.EconomyJobService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IShipmentService,
            NorraTia.Infrastructure.Services.Economy.ShipmentService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IEconomyEventService,
            NorraTia.Infrastructure.Services.Economy.EconomyEventService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IDispatchTransitionService,
            NorraTia.Infrastructure.Services.Economy.DispatchTransitionService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IMovementPolygonBuilder,
            NorraTia.Infrastructure.Services.Economy.MovementPolygonBuilder>();
        services.AddScoped<NorraTia.Application.Services.Economy.ICityReferenceService,
            NorraTia.Infrastructure.Services.Economy.CityReferenceService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IEconomyArchiveService,
            NorraTia.Infrastructure.Services.Economy.EconomyArchiveService>();
        services.AddScoped<NorraTia.Application.Services.Economy.IWorldPlayerService,
            NorraTia.Infrastructure.Services.Economy.WorldPlayerService>();
        // ActorClassifier is paired with an implementation from the Application Demand namespace,
        // not from Infrastructure.
        services.AddScoped<NorraTia.Application.Services.Demand.IActorClassifier,
            NorraTia.Application.Services.Demand.ActorClassifier>();
        services.AddScoped<NorraTia.Application.Services.Demand.IStarterDemandPoolService,
            NorraTia.Infrastructure.Services.Demand.StarterDemandPoolService>();
        services.AddScoped<IFacilityAnchorService, FacilityAnchorService>();
        services.AddScoped<NorraTia.Application.Services.Economy.ICountryEconomicsService,
            NorraTia.Infrastructure.Services.Economy.CountryEconomicsService>();
        services.AddScoped<IWorldIndustryEmploymentProfileService,
            WorldIndustryEmploymentProfileService>();
        services.AddScoped<NorraTia.Application.Services.Demand.IFacilityEmploymentMaterializer,
            NorraTia.Infrastructure.Services.Demand.FacilityEmploymentMaterializer>();
        services.AddScoped<NorraTia.Application.Services.Demand.IDemandMaterializationService,
            NorraTia.Infrastructure.Services.Demand.DemandMaterializationService>();
        services.AddScoped<NorraTia.Application.Services.Demand.IFacilityDemandCapacityService,
            NorraTia.Infrastructure.Services.Demand.FacilityDemandCapacityService>();
        services.AddScoped<NorraTia.Application.Services.Demand.ICommodityFlowModel,
            NorraTia.Infrastructure.Services.Demand.CommodityFlowModel>();
        // The yard writer, reader and repository are separate scoped registrations. Each gets its
        // own instance per scope, but they share the scope's database context if they take one.
        services.AddScoped<IYardStateWriter, YardStateWriter>();
        services.AddScoped<IYardStateReader, YardStateReader>();
        services.AddScoped<IYardRepository, YardRepository>();
        services.AddScoped<IFindingAttackService, FindingAttackService>();
        services.AddScoped<IPlayerDecisionService, PlayerDecisionService>();
        // This is a singleton amid scoped services: one instance serves every request for the
        // application's lifetime. With scope validation on, it fails to resolve if its constructor
        // asks for a scoped service such as TenantDbContext.
        services.AddSingleton<IEpochCloseCanonicalCompositionService, EpochCloseCanonicalCompositionService>();

        // Economy data loaders
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NarnRailEconomyDataLoader>();
        // Each loader is registered once as its concrete type and once as IEconomyDataLoader, with
        // a delegate that forwards to the concrete type. Resolving IEnumerable<IEconomyDataLoader>
        // in a scope therefore yields nine loaders in this order, and each is the same instance as
        // a direct resolution of its class in that scope.
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NarnRailEconomyDataLoader>());
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NgaWorldPortIndexEconomyDataLoader>();
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NgaWorldPortIndexEconomyDataLoader>());
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.OurAirportsEconomyDataLoader>();
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.OurAirportsEconomyDataLoader>());
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NtadIntermodalEconomyDataLoader>();
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NtadIntermodalEconomyDataLoader>());
        // The Wikidata loaders are built by hand so that each gets an HttpClient from the named
        // "Wikidata" client. IHttpClientFactory is available because AddHttpClient is called later
        // in this method, and any settings for that client name are configured outside this
        // method.
        services.AddScoped(sp =>
            new NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataCarrierEconomyDataLoader(
                sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("Wikidata")));
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataCarrierEconomyDataLoader>());
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NaturalEarthPopulationEconomyDataLoader>();
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.NaturalEarthPopulationEconomyDataLoader>());
        services.AddScoped(sp =>
            new NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataCorporationEconomyDataLoader(
                sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("Wikidata")));
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataCorporationEconomyDataLoader>());
        services.AddScoped(sp =>
            new NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataIndustryEconomyDataLoader(
                sp.GetRequiredService<System.Net.Http.IHttpClientFactory>().CreateClient("Wikidata")));
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            sp.GetRequiredService<NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.WikidataIndustryEconomyDataLoader>());
        // This loader is registered only through the interface, with its database dependency
        // passed in explicitly. It cannot be resolved by its own class, and as the last
        // IEconomyDataLoader registration it is what a single
        // GetRequiredService<IEconomyDataLoader> returns.
        services.AddScoped<NorraTia.Infrastructure.Services.Economy.Ingestion.IEconomyDataLoader>(sp =>
            new NorraTia.Infrastructure.Services.Economy.Ingestion.Loaders.TransferArcDerivationEconomyDataLoader(
                sp.GetRequiredService<NorraTia.Application.Common.IApplicationDbContext>()));

        // Distributed-scheduling coordination
        services.AddSingleton<ClusterInstanceService>();
        // Registering the singleton first and then forwarding the hosted service to it means the
        // host runs the same instance that other services can inject. AddHostedService<T> alone
        // would create a second, separate instance.
        services.AddHostedService(sp => sp.GetRequiredService<ClusterInstanceService>());
        services.AddSingleton<ClusterMonitorService>();
        services.AddHostedService(sp => sp.GetRequiredService<ClusterMonitorService>());

        // JobScheduler: IJobSchedulerService is the scoped contract for callers; the
        // hosted-service implementation (concrete JobSchedulerService) is singleton.
        services.AddSingleton<JobSchedulerService>();
        // Callers get the scheduler through a scoped registration, but the delegate returns the
        // singleton, so every scope sees the same scheduler and the same in-memory state.
        services.AddScoped<IJobSchedulerService>(sp => sp.GetRequiredService<JobSchedulerService>());
        // The scheduler is started and stopped by the host as the same singleton instance injected
        // through IJobSchedulerService above.
        services.AddHostedService(sp => sp.GetRequiredService<JobSchedulerService>());

        // Jobs — registered as concrete classes (for direct resolution / tests) and as
        // IRecurringJobDefinition.
        services.AddScoped<AuctionProcessorJob>();
        // The pattern repeats for every job below. The concrete class is registered scoped, and
        // IRecurringJobDefinition forwards to it, so enumerating the definitions in a scope yields
        // one entry per job, in registration order, sharing instances with direct resolutions. Any
        // singleton reading these definitions has to create a scope first, because scoped services
        // cannot be taken from the root provider when scope validation is on.
        services.AddScoped<IRecurringJobDefinition, AuctionProcessorJob>(sp => sp.GetRequiredService<AuctionProcessorJob>());

        services.AddScoped<SubscriptionRenewalJob>();
        services.AddScoped<IRecurringJobDefinition, SubscriptionRenewalJob>(sp => sp.GetRequiredService<SubscriptionRenewalJob>());

        services.AddScoped<ExpiredTrialsJob>();
        services.AddScoped<IRecurringJobDefinition, ExpiredTrialsJob>(sp => sp.GetRequiredService<ExpiredTrialsJob>());

        services.AddScoped<DashboardMetricsJob>();
        services.AddScoped<IRecurringJobDefinition, DashboardMetricsJob>(sp => sp.GetRequiredService<DashboardMetricsJob>());

        services.AddScoped<SystemMessageExpirationJob>();
        services.AddScoped<IRecurringJobDefinition, SystemMessageExpirationJob>(sp => sp.GetRequiredService<SystemMessageExpirationJob>());

        services.AddScoped<DailyPuzzleJob>();
        services.AddScoped<IRecurringJobDefinition, DailyPuzzleJob>(sp => sp.GetRequiredService<DailyPuzzleJob>());

        services.AddScoped<WishlistPriceAlertsJob>();
        services.AddScoped<IRecurringJobDefinition, WishlistPriceAlertsJob>(sp => sp.GetRequiredService<WishlistPriceAlertsJob>());

        services.AddScoped<LoanRemindersJob>();
        services.AddScoped<IRecurringJobDefinition, LoanRemindersJob>(sp => sp.GetRequiredService<LoanRemindersJob>());
        services.AddScoped<CleanupJob>();
        services.AddScoped<IRecurringJobDefinition, CleanupJob>(sp => sp.GetRequiredService<CleanupJob>());
        services.AddScoped<ValuationJob>();
        services.AddScoped<IRecurringJobDefinition, ValuationJob>(sp => sp.GetRequiredService<ValuationJob>());

        // Wikidata prototype import.
        services.AddScoped<WikidataPrototypeImportJob>();
        // The second type argument only constrains the factory's return type; the instance still
        // comes from the concrete scoped registration just above.
        services.AddScoped<IRecurringJobDefinition, WikidataPrototypeImportJob>(sp => sp.GetRequiredService<WikidataPrototypeImportJob>());

        // Thumbnail backfill.
        services.AddScoped<ThumbnailBackfillJob>();
        services.AddScoped<IRecurringJobDefinition, ThumbnailBackfillJob>(sp => sp.GetRequiredService<ThumbnailBackfillJob>());

        // RailroadHistory bridge wiring.
        services.AddScoped<DailyRailroadHistoryWireJob>();
        services.AddScoped<IRecurringJobDefinition, DailyRailroadHistoryWireJob>(sp => sp.GetRequiredService<DailyRailroadHistoryWireJob>());

        // Heraldry / surface generation pipeline.
        services.AddScoped<RailroadHistoryIngestionJob>();
        services.AddScoped<IRecurringJobDefinition, RailroadHistoryIngestionJob>(sp => sp.GetRequiredService<RailroadHistoryIngestionJob>());
        services.AddScoped<OeDataIngestionJob>();
        services.AddScoped<IRecurringJobDefinition, OeDataIngestionJob>(sp => sp.GetRequiredService<OeDataIngestionJob>());
        services.AddScoped<RailroadHistoryEnrichmentJob>();
        services.AddScoped<IRecurringJobDefinition, RailroadHistoryEnrichmentJob>(sp => sp.GetRequiredService<RailroadHistoryEnrichmentJob>());

        // Catalog Import: Orchestrator + Worker.
        services.AddScoped<BatchCatalogOrchestratorJob>();
        // The orchestrator and the worker are each their own IRecurringJobDefinition entry, so
        // each is enumerated and scheduled independently of the other.
        services.AddScoped<IRecurringJobDefinition, BatchCatalogOrchestratorJob>(sp => sp.GetRequiredService<BatchCatalogOrchestratorJob>());
        services.AddScoped<BatchCatalogWorkerJob>();
        services.AddScoped<IRecurringJobDefinition, BatchCatalogWorkerJob>(sp => sp.GetRequiredService<BatchCatalogWorkerJob>());

        // Vision Analysis: Orchestrator + Worker.
        services.AddScoped<VisionAnalysisOrchestratorJob>();
        services.AddScoped<IRecurringJobDefinition, VisionAnalysisOrchestratorJob>(sp => sp.GetRequiredService<VisionAnalysisOrchestratorJob>());
        services.AddScoped<PrototypeEnrichmentWorkerJob>();
        services.AddScoped<IRecurringJobDefinition, PrototypeEnrichmentWorkerJob>(sp => sp.GetRequiredService<PrototypeEnrichmentWorkerJob>());

        // 3D Model Generation
        services.AddScoped<Model3DGenerationJob>();
        services.AddScoped<IRecurringJobDefinition, Model3DGenerationJob>(sp => sp.GetRequiredService<Model3DGenerationJob>());
        // Museum Scraper
        services.AddScoped<MuseumScraperJob>();
        services.AddScoped<IRecurringJobDefinition, MuseumScraperJob>(sp => sp.GetRequiredService<MuseumScraperJob>());
        // Manufacturer Scraper
        services.AddScoped<ManufacturerScraperJob>();
        services.AddScoped<IRecurringJobDefinition, ManufacturerScraperJob>(sp => sp.GetRequiredService<ManufacturerScraperJob>());
        // Blog Digest
        services.AddScoped<SendBlogDigestJob>();
        services.AddScoped<IRecurringJobDefinition, SendBlogDigestJob>(sp => sp.GetRequiredService<SendBlogDigestJob>());
        services.AddScoped<WeeklyDigestJob>();
        services.AddScoped<IRecurringJobDefinition, WeeklyDigestJob>(sp => sp.GetRequiredService<WeeklyDigestJob>());
        // Research Summary Generation
        services.AddScoped<ResearchSummaryGenerationJob>();
        services.AddScoped<IRecurringJobDefinition, ResearchSummaryGenerationJob>(sp => sp.GetRequiredService<ResearchSummaryGenerationJob>());
        // Training Content Generation
        services.AddScoped<TrainingContentGenerationJob>();
        services.AddScoped<IRecurringJobDefinition, TrainingContentGenerationJob>(sp => sp.GetRequiredService<TrainingContentGenerationJob>());

        // Certificate + inspection lifecycle jobs.
        services.AddScoped<CertificateExpirationJob>();
        services.AddScoped<IRecurringJobDefinition, CertificateExpirationJob>(sp => sp.GetRequiredService<CertificateExpirationJob>());
        services.AddScoped<InspectionReminderJob>();
        services.AddScoped<IRecurringJobDefinition, InspectionReminderJob>(sp => sp.GetRequiredService<InspectionReminderJob>());
        services.AddScoped<InspectionOverdueAlertJob>();
        services.AddScoped<IRecurringJobDefinition, InspectionOverdueAlertJob>(sp => sp.GetRequiredService<InspectionOverdueAlertJob>());

        // External services
        services.AddHttpClient<WalthersScraperService>();
        // AddHttpClient<T> registers WalthersScraperService as a transient typed client. This
        // scoped forward fixes one instance per scope for the interface, while resolving the
        // concrete class directly still gives a new instance each time.
        services.AddScoped<IWalthersScraperService>(sp => sp.GetRequiredService<WalthersScraperService>());

        // Economic Decision Engine — all four interfaces resolve to the same
        // EconomicEngineService instance.
        services.AddScoped<EconomicEngineService>();
        // One EconomicEngineService is created per scope. Any state it holds is shared by callers
        // of all four interfaces within that scope and starts fresh in the next scope.
        services.AddScoped<IEconomicEngineService>(sp => sp.GetRequiredService<EconomicEngineService>());
        services.AddScoped<IDemandTranslationService>(sp => sp.GetRequiredService<EconomicEngineService>());
        services.AddScoped<IShipmentRoutingService>(sp => sp.GetRequiredService<EconomicEngineService>());
        services.AddScoped<IDemandEngine>(sp => sp.GetRequiredService<EconomicEngineService>());

        // Timekeeping jobs
        services.AddScoped<DailyEpisodeBoundaryJob>();
        // The episode and shift boundary jobs follow the same concrete-plus-forward pattern as the
        // jobs above, so they appear in the recurring job enumeration after the certificate and
        // inspection jobs.
        services.AddScoped<IRecurringJobDefinition, DailyEpisodeBoundaryJob>(sp => sp.GetRequiredService<DailyEpisodeBoundaryJob>());
        services.AddScoped<ShiftBoundaryJob>();
        services.AddScoped<IRecurringJobDefinition, ShiftBoundaryJob>(sp => sp.GetRequiredService<ShiftBoundaryJob>());

        // Milestone evaluation and activation checks.
        services.AddScoped<NorraTia.Application.Services.Activation.IMilestoneEvaluatorService,
            NorraTia.Infrastructure.Services.Activation.MilestoneEvaluatorService>();
        services.AddScoped<NorraTia.Application.Services.Activation.IActivationCheckService,
            NorraTia.Infrastructure.Services.Activation.ActivationCheckService>();
        // This is written with its full namespace even though the alias at the top of the file
        // points the short name at the same Demand interface.
        services.AddScoped<NorraTia.Application.Services.Demand.IInterchangeMonthlyRecalcService,
            NorraTia.Infrastructure.Services.Demand.InterchangeMonthlyRecalcService>();
        services.AddScoped<NorraTia.Application.Services.FDM.DriverUsage.IDriverUsageMonthlyRecalcService,
            NorraTia.Infrastructure.Services.FDM.DailyMetrics.DriverUsageMonthlyRecalcService>();
        // The settlement, monthly recalc and track condition jobs are registered after the recalc
        // services they are named for. Resolution does not depend on that order.
        services.AddScoped<DailyInterchangeSettlementJob>();
        services.AddScoped<IRecurringJobDefinition, DailyInterchangeSettlementJob>(sp => sp.GetRequiredService<DailyInterchangeSettlementJob>());
        services.AddScoped<DriverUsageMonthlyRecalcJob>();
        services.AddScoped<IRecurringJobDefinition, DriverUsageMonthlyRecalcJob>(sp => sp.GetRequiredService<DriverUsageMonthlyRecalcJob>());
        services.AddScoped<DailyTrackConditionDerivationJob>();
        services.AddScoped<IRecurringJobDefinition, DailyTrackConditionDerivationJob>(sp => sp.GetRequiredService<DailyTrackConditionDerivationJob>());

        // AI Service (Azure OpenAI)
        services.AddScoped(sp =>
        {
            // IConfiguration is read from the container when the client is first resolved in a
            // scope, not captured from this method's argument. Both ConnectionStrings:openai and
            // the AzureOpenAI section are looked up from it.
            var configuration = sp.GetRequiredService<IConfiguration>();
            var connectionString = configuration.GetConnectionString("openai");
            
            // Parse connection string if available, otherwise use configuration
            string? endpoint = null;
            string? apiKey = null;
            
            // If the connection string is missing or empty, both values stay null here and come
            // only from the AzureOpenAI section below.
            if (!string.IsNullOrEmpty(connectionString))
            {
                // Empty segments are dropped, so a trailing or doubled semicolon is harmless. For
                // example, "Endpoint=E;Key=K;" gives two parts.
                var parts = connectionString.Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // Prefixes are matched ignoring case, but the value after the prefix keeps its
                    // case. Segments with any other prefix are ignored, and if a prefix appears
                    // twice, the later segment wins. Tracing "Endpoint=E;Key=K" gives endpoint "E"
                    // and apiKey "K".
                    if (part.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase))
                        endpoint = part.Substring("Endpoint=".Length);
                    else if (part.StartsWith("Key=", StringComparison.OrdinalIgnoreCase))
                        apiKey = part.Substring("Key=".Length);
                }
            }
            
            // Fallback to individual config values
            endpoint ??= configuration["AzureOpenAI:Endpoint"];
            // ??= fills only values that are still null, so the sources can be mixed: an endpoint
            // from the connection string and a key from AzureOpenAI:ApiKey. A segment such as
            // "Key=" yields an empty string, which ??= does not replace, so the check below
            // throws.
            apiKey ??= configuration["AzureOpenAI:ApiKey"];
            
            // These exceptions are thrown when the client is resolved, so they surface in whatever
            // request or job first needs an OpenAI-backed service, not at startup.
            if (string.IsNullOrEmpty(endpoint))
                throw new InvalidOperationException("Azure OpenAI endpoint not configured. Set ConnectionStrings:openai or AzureOpenAI:Endpoint");
            if (string.IsNullOrEmpty(apiKey))
                throw new InvalidOperationException("Azure OpenAI API key not configured. Set ConnectionStrings:openai or AzureOpenAI:ApiKey");

            // A new client is built for each scope. new Uri throws if the endpoint is not an
            // absolute URI.
            return new Azure.AI.OpenAI.AzureOpenAIClient(
                new Uri(endpoint),
                new Azure.AzureKeyCredential(apiKey));
        });
        
        services.AddScoped(sp =>
        {
            var client = sp.GetRequiredService<Azure.AI.OpenAI.AzureOpenAIClient>();
            var configuration = sp.GetRequiredService<IConfiguration>();
            // The deployment name falls back to "gpt-4o" only when the setting is absent; a
            // configured empty string is passed through as is. The chat client is scoped and comes
            // from the scope's own AzureOpenAI client.
            var deployment = configuration["AzureOpenAI:DeploymentName"] ?? "gpt-4o";
            return client.GetChatClient(deployment);
        });
        
        // Vision Service
        services.AddScoped<GPT4oVisionService>();
        // Both vision interfaces resolve to the one scoped GPT4oVisionService of the current
        // scope.
        services.AddScoped<IVisionService>(sp => sp.GetRequiredService<GPT4oVisionService>());
        services.AddScoped<IVisionAnalysisService>(sp => sp.GetRequiredService<GPT4oVisionService>());
        services.AddScoped<IDispatcher, Dispatcher>();
        // The request and command dispatcher interfaces forward to the scoped IDispatcher, so both
        // share the one Dispatcher instance per scope.
        services.AddScoped<IRequestDispatcher>(sp => sp.GetRequiredService<IDispatcher>());
        services.AddScoped<ICommandDispatcher>(sp => sp.GetRequiredService<IDispatcher>());
        // Math/equation registries.
        services.AddSingleton<IEquationLookupRegistry>(new EquationLookupRegistry());
        // Both registries are constructed right here during registration and then shared for the
        // application's lifetime. Because they are passed in as ready instances, the container
        // does not dispose them.
        services.AddSingleton<IMathCommandRegistry>(new MathCommandRegistry());
        services.AddScoped<ICoordinateSubstrateService, NorraTia.Infrastructure.Services.Math.CoordinateSubstrateService>();
        // Unlike the two registries above, this singleton is registered by type, so the container
        // creates it on first resolution and disposes it at shutdown if it is disposable.
        services.AddSingleton<IElementCodeRegistry, NorraTia.Infrastructure.Services.Codes.ElementCodeRegistry>();

        services.AddScoped<IWheelStandardDiameterService, NorraTia.Infrastructure.Services.Wheels.WheelStandardDiameterService>();
        services.AddScoped<NorraTia.Application.Services.RollingStockAge.IRollingStockAgeService,
            NorraTia.Infrastructure.Services.RollingStockAge.RollingStockAgeService>();

        // This is a singleton, so one instance and any state it keeps are shared across all
        // requests.
        services.AddSingleton<IPrivateStandardAssumptionService, NorraTia.Infrastructure.Services.Validation.PrivateStandardAssumptionService>();
        services.AddScoped<NorraTia.Application.Services.Track.ITrackConditionRatingService,
            NorraTia.Infrastructure.Services.Track.TrackConditionRatingService>();

        // Intermodal equipment services.
        services.AddScoped<IIntermodalProjectService, NorraTia.Infrastructure.Services.Demand.IntermodalProjectService>();
        // The intermodal equipment materialization service is scoped like the project service
        // before it.
        services.AddScoped<NorraTia.Application.Services.Demand.IIntermodalEquipmentMaterializationService,
            NorraTia.Infrastructure.Services.Demand.IntermodalEquipmentMaterializationService>();

        // The orchestrator is registered as a singleton, so a single instance is shared by every
        // request and job scope.
        services.AddSingleton<NorraTia.Application.Orchestration.IProvenReferenceCollectionOrchestrator, NorraTia.Infrastructure.Services.Research.ProvenReferenceCollectionOrchestrator>();

        // The asset and collectible strategies are singletons. With scope validation on, they fail
        // to resolve if their constructors ask for scoped services.
        services.AddSingleton<NorraTia.Application.Services.Assets.IReferenceLayoutLoader,
            NorraTia.Infrastructure.Services.Assets.ReferenceLayoutLoader>();
        services.AddSingleton<NorraTia.Application.Services.Assets.IProofScoreService,
            NorraTia.Infrastructure.Services.Assets.ProofScoreService>();
        services.AddSingleton<NorraTia.Application.Services.Assets.IComponentSeparationStrategy,
            NorraTia.Infrastructure.Services.Collectibles.ComponentSeparationStrategy>();
        services.AddSingleton<NorraTia.Application.Services.Assets.IMirrorStrategy,
            NorraTia.Infrastructure.Services.Collectibles.MirrorStrategy>();

        // The image optimizer and contact email service are singletons, while the code,
        // navigation, messaging, telemetry, wallet and export services that follow are scoped.
        services.AddSingleton<NorraTia.Application.Services.Website.IImageOptimizer,
            NorraTia.Infrastructure.Services.Website.ImageOptimizerService>();
        services.AddSingleton<NorraTia.Application.Services.Contact.IContactEmailService,
            NorraTia.Infrastructure.Services.Contact.ContactEmailService>();
        services.AddScoped<NorraTia.Application.Services.Codes.IEquationCodeParserService,
            NorraTia.Infrastructure.Services.Codes.EquationCodeParserService>();
        services.AddScoped<NorraTia.Application.Services.Codes.IEquationCodeTaxonomyService,
            NorraTia.Infrastructure.Services.Codes.EquationCodeTaxonomyService>();
        services.AddScoped<NorraTia.Application.Services.Navigation.IRailTrackCoordinateResolver,
            NorraTia.Infrastructure.Services.Navigation.RailTrackCoordinateResolver>();
        services.AddScoped<NorraTia.Application.Services.Navigation.IFrameDiameterAxisGateService,
            NorraTia.Infrastructure.Services.Navigation.TrainConsist.FrameDiameterAxisGateService>();
        services.AddScoped<NorraTia.Application.Services.Location.IBlockLocationReferenceServices,
            NorraTia.Infrastructure.Services.Location.BlockLocationReferenceService>();
        services.AddScoped<NorraTia.Application.Services.Messaging.IUnifiedTrainMessagingOrchestrator,
            NorraTia.Infrastructure.Services.Messaging.UnifiedTrainMessagingOrchestrator>();
        services.AddScoped<NorraTia.Application.Services.Inspection.IPushTelemetryIngestService,
            NorraTia.Infrastructure.Services.Inspection.PushTelemetryIngestService>();
        services.AddScoped<NorraTia.Application.Services.Inspection.IPushTelemetryProcessor,
            NorraTia.Infrastructure.Services.Inspection.PushTelemetryProcessorService>();
        // The import and export workflow interfaces here are unqualified and bind through the
        // using directives at the top of the file.
        services.AddScoped<IStateListMarkdownImportService,
            StateListMarkdownImportService>();
        services.AddScoped<NorraTia.Application.Services.Util.IOverflowSanitizerService,
            NorraTia.Infrastructure.Services.Util.OverflowSanitizerService>();
        services.AddScoped<NorraTia.Application.Services.Wallet.IWalletTopUpService,
            NorraTia.Infrastructure.Services.Wallet.WalletTopUpService>();
        services.AddScoped<IRosterExposureExportWorkflowService,
            RosterExposureExportWorkflowService>();

        services.AddScoped<NorraTia.Application.Services.Equation.IEquationProposalTaxonomyService,
            NorraTia.Infrastructure.Services.Equation.EquationProposalTaxonomyService>();

        services.AddScoped<IRollingStockResearchService, RollingStockResearchService>();

        // The options system applies every registered IConfigureOptions<ObjectKindCatalogOptions>
        // when it builds that options value, so this class contributes its settings to the catalog
        // options rather than being injected directly.
        services.AddSingleton<IConfigureOptions<ObjectKindCatalogOptions>, ObjectKindCatalog5kRegistrationExtension>();

        // The GM services are all scoped. Within one scope they share the scope's database context
        // if they take one.
        services.AddScoped<NorraTia.Application.Services.Gm.IConfigurationProbeCatalogService,
            NorraTia.Infrastructure.Services.Gm.ConfigurationProbeCatalogService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IConfigurationProbeExecutionService,
            NorraTia.Infrastructure.Services.Gm.ConfigurationProbeExecutionService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmEpisodeSessionService,
            NorraTia.Infrastructure.Services.Gm.GmEpisodeSessionService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmConfigProbeService,
            NorraTia.Infrastructure.Services.Gm.GmConfigProbeService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmBackofficeFillInService,
            NorraTia.Infrastructure.Services.Gm.GmBackofficeFillInService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmTakeoverService,
            NorraTia.Infrastructure.Services.Gm.GmTakeoverService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmFormalOperatingAgreementService,
            NorraTia.Infrastructure.Services.Gm.GmFormalOperatingAgreementService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmPersonDocAccessService,
            NorraTia.Infrastructure.Services.Gm.GmPersonDocAccessService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmPersonDocWorkerLinkService,
            NorraTia.Infrastructure.Services.Gm.GmPersonDocWorkerLinkService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmAdminOverrideService,
            NorraTia.Infrastructure.Services.Gm.GmAdminOverrideService>();
        services.AddScoped<NorraTia.Application.Services.Gm.IGmWelcomePacketService,
            NorraTia.Infrastructure.Services.Gm.GmWelcomePacketService>();

        // The skill usage writer, freemium gate and driver person link service are scoped and
        // follow the same interface-to-implementation pairing as above.
        services.AddScoped<NorraTia.Application.Services.FDM.Skills.ISkillUsageEventWriter,
            NorraTia.Infrastructure.Services.FDM.Skills.SkillUsageEventWriter>();
        services.AddScoped<NorraTia.Application.Services.FreemiumAccess.IFreemiumGateService,
            NorraTia.Infrastructure.Services.FreemiumAccess.FreemiumGateService>();
        services.AddScoped<NorraTia.Application.Services.Person.IDriverPersonHref,
            NorraTia.Infrastructure.Services.Person.DriverPersonHrefService>();

        // Instrumentation
        services.AddSingleton<NorraTia.Domain.Entities.Instrumentation.TelemetryBus>();
        // The host starts hosted services in the order they are registered, after the scheduler
        // and cluster services added earlier. Each AddHostedService<T> here gets its own
        // container-created instance.
        services.AddHostedService<NorraTia.Domain.Entities.Instrumentation.NotificationObserverService>();
        services.AddHostedService<NorraTia.Domain.Entities.Instrumentation.JsonLinesLoggerService>();
        // AppInsightsBootstrap is a plain singleton, not a hosted service, so it is created only
        // when something resolves it.
        services.AddSingleton<NorraTia.Domain.Entities.Instrumentation.AppInsightsBootstrap>();
        services.AddHostedService<NorraTia.Domain.Entities.Instrumentation.CancellationTokenInstrumentationService>();
        services.AddHostedService<NorraTia.Domain.Entities.Instrumentation.HighContextClaudeLogService>();

        // Theater infrastructure: discovery, catalog, and manifest merge.
        services.AddTheaterInfrastructure();
        // These Ops resolvers are added after the theater infrastructure and, like most services
        // here, are scoped.
        services.AddScoped<NorraTia.Application.Services.Ops.ISystemTaskExtensionLinkResolver,
            NorraTia.Infrastructure.Services.Ops.SystemTaskExtensionLinkResolver>();
        services.AddScoped<NorraTia.Application.Services.Ops.ISystemTaskRunFollowUpRegistry,
            NorraTia.Infrastructure.Services.Ops.SystemTaskRunFollowUpRegistry>();

        // The FDM registration captured near the start is returned unchanged, after all other
        // registrations are in place.
        return fdmRegistration;
    }
}
