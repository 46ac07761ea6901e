using NorraTia.Application.Common;
using NorraTia.Application.Common.Behaviors;
using NorraTia.Application.Interfaces;
using NorraTia.Application.RailCommand.Groups;
using NorraTia.Application.RuleEngine;
using NorraTia.Application.Rules.Evaluation;
using NorraTia.Application.Rules.Parsing;
using NorraTia.Application.Rules.Resolution;
using NorraTia.Application.SpatialGraph;
using NorraTia.Application.Services;
using NorraTia.Application.Services.Npc;
using NorraTia.Application.Services.Procedures;
using NorraTia.Application.Services.JmriImport;
using NorraTia.Application.Services.AssetTransfer;
using NorraTia.Application.Services.Crew;
using NorraTia.Application.Services.Economy;
using NorraTia.Application.Services.MovementResolution;
using NorraTia.Application.Services.Physics;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Application.Services.Licensing;
using NorraTia.Application.Services.RailCommand;
using NorraTia.Application.Services.RailCommand.AI;
using NorraTia.Application.Services.RailCommand.Commodities;
using NorraTia.Application.Services.RailCommand.Manufacturing;
using NorraTia.Application.Services.RuleSources;
using NorraTia.Application.Services.RuleEngine;
using NorraTia.Application.Services.RulebookEngine;
using NorraTia.Application.Services.RulebookEngine.Migration;
using NorraTia.Application.Services.RulebookEngine.Sharing;
using NorraTia.Application.Services.Rules;
using NorraTia.Application.Services.Signaling;
using NorraTia.Application.Services.Webb;
using NorraTia.Application.Services.Webb.Grounding;
using FluentValidation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using System.Reflection;

namespace NorraTia.Application.Extensions;

/// <summary>
/// Application-layer composition root. The full set serves the main hosts. The slim set serves
/// serverless function hosts and registers only the dispatcher, mapping, validation, handlers and
/// the feature service.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registration order matters in several places below. Multi-registered interfaces resolve as
    /// an ordered sequence, and a single resolve returns the last one added. The TryAdd calls only
    /// take effect when the host has not already registered that service.
    /// </summary>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        var assembly = typeof(ServiceCollectionExtensions).Assembly;

        // Add AutoMapper
        services.AddAutoMapper(cfg => cfg.AddMaps(assembly));

        // Register Dispatcher
        services.AddScoped<Common.Dispatcher>();
        // All three dispatcher interfaces forward to the one scoped Dispatcher, so within a scope
        // they share a single instance. Registering the interfaces directly against the class
        // would give each interface its own instance.
        services.AddScoped<ICommandDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());
        services.AddScoped<IQueryDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());
        services.AddScoped<IDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());

        // Register time provider (for handlers that need deterministic timestamps)
        services.TryAddSingleton(TimeProvider.System);

        // Register Command and Query handlers
        services.RegisterHandlers(typeof(SharedKernel.ICommandHandler<,>), assembly);
        // Every concrete handler in this assembly is registered without a list, so adding a
        // handler class is enough to wire it.
        services.RegisterHandlers(typeof(SharedKernel.IQueryHandler<,>), assembly);

        // Register Validators
        services.AddValidatorsFromAssembly(assembly);

        // Register Memory Cache
        services.AddMemoryCache();

        // Register Behaviors
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(ExceptionHandlingBehavior<,>));
        // These behaviors resolve as an ordered sequence in exactly this registration order.
        // Moving a line changes the order the dispatcher receives them and can change which
        // behavior sees exceptions, retries or cached results.
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(LoggingBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(PerformanceBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(ValidationBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(RuntimeAuthorityBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(RetryBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(CachingBehavior<,>));
        services.AddScoped(typeof(Common.Behaviors.IPipelineBehavior<,>), typeof(UsageTrackingBehavior<,>));

        // Runtime-authority stack. See
        // docs/decompositions/RAILCOMMAND.decompose.md §6.5 and
        // docs/designs/runtime-authority.md §7.
        services.AddScoped<IRuntimeAuthorityResolver, RuntimeAuthorityResolver>();

        // Fast-path layout binding verification.
        // Now delegates to the Layout2D 12-step verification chain (7.3.5b).
        services.AddScoped<ILayoutBindingVerifier, LayoutBindingVerifier>();

        // Resolve a car's RSP commodity.
        services.AddScoped<IRspCommodityResolver, RspCommodityResolver>();
        // The commodity resolver and the car-type mapper are both scoped, so either may depend on
        // the other or on other scoped services.
        services.AddScoped<ICarTypeCommodityMapper, CarTypeCommodityMapper>();

        // Industry Node Resolution + Manufacturing.
        services.AddScoped<IIndustryNodeResolver, IndustryNodeResolver>();
        services.AddScoped<IManufacturingExecutionService, ManufacturingExecutionService>();

        // UE5 command writers. The command
        // handlers log via these write-boundary interfaces; with no UE5
        // sidecar wired (no SignalR hub implementation in this codebase) the
        // NotWired* fallbacks record a deterministic truthful failure per
        // plan §7.4. Registered via AddScoped so API Program.cs can replace
        // each with a DispatchingUe5CommandWriter (SignalR + HTTP fallback).
        services.TryAddSingleton<ISidecarHealth, UnavailableSidecarHealth>();
        // This open-generic fallback only covers command/result pairs with no closed registration.
        // The closed writers registered below take precedence for their own pairs, because the
        // container prefers a closed registration over an open generic one.
        services.TryAddScoped(typeof(IUe5CommandWriter<,>), typeof(NotWiredUe5CommandWriter<,>));

        // Throttle + function write boundaries.
        // Same fallback policy as the turnout writer — no SignalR hub is wired
        // in this repo, so each records a deterministic truthful failure until
        // the real RailCommandHub implementation ships.
        services.AddScoped<IUe5CommandWriter<Application.Commands.Throttle.SetThrottleCommand,
            Application.Commands.Throttle.SetThrottleResult>, Ue5ThrottleWriter>();
        // This must stay a closed registration. Removing it would make the open-generic NotWired
        // writer serve the function command.
        services.AddScoped<IUe5CommandWriter<Application.Commands.Throttle.SetFunctionCommand,
            Application.Commands.Throttle.SetFunctionResult>, Ue5FunctionWriter>();

        // Turnout set + grade-crossing toggle
        // write boundaries. Same fallback policy as throttle/function: the
        // resolver fills in the grade-crossing mapping; the UE5 mirror is the
        // production target (see plan §7.4).
        services.AddScoped<IUe5CommandWriter<Application.Commands.RailCommand.Turnouts.SetTurnoutPositionCommand,
            Application.Commands.RailCommand.Turnouts.SetTurnoutPositionResult>,
            Ue5TurnoutWriter>();

        // Virtual address resolution cache.
        // Singleton (cross-session). Exact-hit by stable segment key; never a
        // production ownership source. Registered shared
        // between API Program.cs and DispatchingUe5CommandWriter so both
        // UE5 dispatch paths benefit from the cache.
        services.AddSingleton<IVirtualAddressCache, VirtualAddressCache>();

        // TrainId → RollingStock resolver, injected into the
        // on-duty crew's NPC endpoints. NullObject in Application (train-based
        // data only; not per-car). The real resolver → the scene
        // or the hub. TryAdd → env-agnostic.
        services.TryAddScoped<ITrainForRollingStockResolver, UnresolvableTrainForRollingStockResolver>();

        // Socket-indirected sidecar client.
        // The NotImplemented default ships here; the concrete
        // CollapseMicroservicesSidecarClient replaces it for the consumer LAN
        // invite and the role-aware control plane.
        services.TryAddSingleton<ISidecarCommandClient, UnavailableSidecarCommandClient>();

        // Virtual-train
        // assignment board source. Default empty board; the scene
        // (SceneEmbeddedSidecarServer) or the direct sidecar HTTP client
        // (hosted RailCommand.Server) replaces it when one is wired, and
        // RealSidecarDispatcher throws truthfully while unwired.
        services.TryAddSingleton<ISidecarAssignmentBoardSource, EmptyAssignmentBoardSource>();

        // Layout2D live-state cache for
        // fast-path verification + throttle/function dispatch. Singleton
        // because the cache is pure memory + serves many concurrent
        // engineers. Populated by the scene's gRPC stream subscriber
        // (deployment-tier wiring; not in Application/).
        services.AddSingleton<ILiveOperationsStateCache, LiveOperationsStateCache>();

        // Local Operations State Provider.
        // Scoped path still used by non-session flows (SignalAspectPipeline,
        // ThrottleInteraction, FunctionInteraction). The session-bound
        // scene-state path lives in
        // LayoutRail.Implementation.SceneStateProvider and
        // registers a switching dispatcher at the deployment root
        // (api Program.cs / desktop) that picks per-call by isFullVertical.
        services.AddScoped<IOperationsStateProvider, LocalOperationsStateProvider>();

        // Register Certification Completion Service
        services.AddScoped<ICertificationCompletionService, CertificationCompletionService>();

        // Register Feature Service
        services.AddScoped<IFeatureService, FeatureService>();

        // Register Vision Prompt Service
        services.AddScoped<IVisionPromptService, VisionPromptService>();

        // Register Public Page Service
        services.AddScoped<IPublicPageService, PublicPageService>();

        // Register Prototype Research Service (GpuPromoter orchestration)
        services.AddScoped<IPrototypeResearchService, PrototypeResearchOrchestrator>();

        // Register Prototype Merge Service
        services.AddScoped<IPrototypeMergeService, PrototypeMergeService>();
        // The identity resolver is scoped like the merge service, so the merge service can take it
        // as a dependency.
        services.AddScoped<IPrototypeIdentityResolver, PrototypeIdentityResolver>();

        // Register Rule Source Adapters
        services.AddScoped<IEcfrPartParser, EcfrPartParser>();
        // AddHttpClient registers the typed client as transient, with its HttpClient coming from
        // the shared factory. Do not also register IEcfrRuleSourceClient with AddScoped, or the
        // later registration wins.
        services.AddHttpClient<IEcfrRuleSourceClient, EcfrRuleSourceClient>();

        // Register NPC Traffic Handoff Service
        services.AddScoped<ITrafficHandoffService, TrafficHandoffService>();

        // Register JMRI Import Service (Stranded Asset Recovery)
        services.AddScoped<IJmriImportService, JmriImportService>();

        // Register Subscription Grace Period (lane-2 / Azure #7)
        services.AddScoped<ISubscriptionGracePeriodService, SubscriptionGracePeriodService>();

        // Register Social Interaction Service
        services.AddScoped<ISocialInteractionService, SocialInteractionService>();

        // Register Messaging Service for email/SMS
        services.AddScoped<IMessagingService, MessagingService>();

        // Register Cell Placement Service (Pre-placement validation)
        services.AddScoped<CellPlacementService>();

        // Physics value precompute (design §6.1)
        services.AddScoped<IPhysicsPrecomputeService, PhysicsPrecomputeService>();

        // Movement-intent resolution chain (design §6.2).
        // Schedule first, then Waybill, then OperatorDeclared fallback. Each
        // resolver returns null when its source doesn't apply, letting the next
        // level fire, so the composite always emits an intent in priority order.
        services.AddScoped<ScheduleIntentResolver>();
        // The three level resolvers are registered as concrete types so the composite factory
        // below can fetch each one by type.
        services.AddScoped<WaybillIntentResolver>();
        services.AddScoped<OperatorDeclaredIntentResolver>();
        // Constructor argument order sets priority: schedule first, then waybill, then
        // operator-declared. The composite is registered only as its concrete class, so consumers
        // must inject CompositeMovementIntentResolver itself.
        services.AddScoped<CompositeMovementIntentResolver>(sp => new CompositeMovementIntentResolver(
            sp.GetRequiredService<ScheduleIntentResolver>(),
            sp.GetRequiredService<WaybillIntentResolver>(),
            sp.GetRequiredService<OperatorDeclaredIntentResolver>()));

        // Uniform car-move execution spine.
        services.AddScoped<IAssetTransferExecutor, AssetTransferExecutor>();

        // Procedure stack factory (instant procedures). Stateless.
        services.AddSingleton<IProcedureStackFactory, InstantProcedureStackFactory>();

        // Train-controller import preview over the spatial graph.
        services.AddScoped<ITrainControllerImportPreviewService, TrainControllerImportPreviewService>();

        // Resolve an Economy RouteCalculator for a
        // bundle, by parsing its road→edge map and delegating to JMRI's
        // unchanged Dijkstra (no second pathfinder). Composition-time: no scene/
        // Unreal dependency.
        services.AddScoped<IEconomyRouteCalculator, EconomyRouteCalculator>();
        // Anti-gaming authorization for the
        // Economy→JMRI interchange (player spend / theft / burden).
        services.AddScoped<IInterchangeAuthorizationService, InterchangeAuthorizationService>();
        // Crew-arrival AUTHORITY on the already-loaded
        // bundle (resolves the denominator the spine leaves caller-supplied).
        services.AddScoped<IInterchangeMaterializer, InterchangeMaterializer>();

        // Immersive POV (person) NPC tool filter. Stateless.
        services.AddSingleton<INpcToolFilter, NpcToolFilter>();

        // Crew DRAW. Pure HOS evaluator (FRA Part 228).
        services.AddSingleton<IHosRuleEvaluator, HosRuleEvaluator>();

        // Public marketing page SEO metadata service. Read-only,
        // stateless; cheap to construct per request. See SeoService.cs header
        // for the wire-up-after-the-fact rationale.
        services.AddScoped<ISeoService, SeoService>();

        // Catalog: 10 nation-set seeds + 9 calculators in DI. The data-driven
        // resolver ships unkeyed (default) plus keyed-by-systemId singletons so
        // SignalAspectPipeline + SignalingSessionService can inject by id.
        // NORAC + CROR + BR + KS + HP/Vr.
        // KS-2 IR 408 retired — its container/generic computed aspects are
        // absorbed at the engine seam via RS-4 shared primitives (per the
        // authoritative plan §3 outcome (a), design Option A), so the KS
        // *data* seed is the typed BR-403 baseline: HP0 / Sh1 / Ks2Deck verbatim
        // (the KsResolver override stays valid over the baseline type names).
        services.AddSingleton<ISignalingSystemProvider, SignalingSystemProvider>();
        // Every line here adds another ISignalAspectCalculator. Consumers taking a sequence get
        // all of them in this order. A consumer taking a single calculator gets the last one
        // added, so appending a calculator changes what a single-instance consumer receives.
        services.AddSingleton<ISignalAspectCalculator, NoracSignalAspectCalculator>();
        // The factory is used because systemId is a plain string that the container cannot supply.
        services.AddSingleton<ISignalAspectCalculator>(sp => new DataDrivenSignalAspectCalculator(
            sp.GetRequiredService<ISignalingSystemProvider>(),
            systemCode: "GCOR_8"));
        services.AddSingleton<ISignalAspectCalculator, CrorSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, BritishSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, GermanKsSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, GermanHpVrSignalAspectCalculator>();
        // French + Japanese + Swiss + Italian + Dutch.
        // IT BACC-607 retired at a2b1223 (size-blind GENERIC_GENERIC_0000[...]
        // stub projecting onto the BACC_1 IS — the documented production-gap
        // shape per P3I-SIZE-1 handoff §7 "DEFER-UNTIL-DATA · LIGHT"). GA-2
        // lit BACC_1 with a 26-aspect catalog including FULL/BLOCK_SIZE + an
        // S2 flag-set; today's SIG-1 MISS HALT is the truthful production
        // answer until an S2 evaluator follows.
        services.AddSingleton<ISignalAspectCalculator, FrenchBalSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, JapaneseAtsSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, SwissSbbSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, ItalianBaccSignalAspectCalculator>();
        services.AddSingleton<ISignalAspectCalculator, DutchAtbSignalAspectCalculator>();
        // LogicGroupEvaluator is registered only as its concrete type, so it must be injected by
        // class.
        services.AddSingleton<LogicGroupEvaluator>();

        // Scene-graph context builder. Singleton: holds an ARGB
        // color→token map only; per-frame work builds a fresh context.
        services.AddSingleton<ISignalCalculationContextBuilder, SignalCalculationContextBuilder>();

        // Shared signal-aspect pipeline (owns the system-agnostic
        // context-build → calculate → color-class seam both transports consume).
        // Singleton. The property-bag context is immutable per frame
        // and the pipeline carries no per-frame mutable state, so even concurrent
        // useDataDriven callers are safe; this also makes the pipeline injectable
        // into the modality emitters the same way.
        services.AddSingleton<ISignalAspectPipeline, SignalAspectPipeline>();

        // Runtime SA-29/30/35/35A submission tracking.
        services.AddScoped<ISignalingSessionService, SignalingSessionService>();

        // Signal→switch prove-step interlocking.
        services.AddScoped<IInterlockingController, InterlockingController>();

        // Scoreboard scoring service (design §3.3).
        // Replaces demo-grade CreateDemoLeaderboardEntries randomness with
        // deterministic derivations over persisted LockedScoreboard rows.
        services.AddScoped<IScoringService, ScoringService>();

        // Ops-Readiness gate: the distilled StartOps store.
        services.AddScoped<IOpsReadinessEvaluator, OpsReadinessEvaluator>();

        // Schematic-authoring sub-agent tool service
        // (design §4.3).
        services.AddSingleton<IEngineerToolService, EngineerToolService>();

        // Custom Rulebook Engine.
        // Rule definitions are compiled-in (InMemoryRuleDefinitionProvider).
        services.AddOptions<RuleEngineOptions>();
        // Singletons must not depend on scoped services. The definition provider is a singleton,
        // so it may only take singleton or transient dependencies. The scoped engine may use
        // either.
        services.AddSingleton<IRuleDefinitionProvider, InMemoryRuleDefinitionProvider>();
        services.AddScoped<Interfaces.IRuleEngine, Services.RuleEngine.RuleEngine>();

        // Rule expression parser + validator +
        // evaluator. Stateless; singleton lifetime.
        services.AddSingleton<ExpressionParser>();
        // The parser, validator and evaluator are singletons. Any dependency they take must also
        // be singleton or transient.
        services.AddSingleton<ExpressionValidator>();
        services.AddSingleton<ExpressionEvaluator>();
        services.AddScoped<IRuleOverrideResolver, RuleOverrideResolver>();

        // Per-scope rule/signal/DA session seeding. Scoped
        // (uses the scoped RuleEngineDbContext). Called by the gameplay-functions
        // lifecycle (SessionController) after a session commits.
        services.AddScoped<IOrgSystemRuleSessionProvisioner, OrgSystemRuleSessionProvisioner>();

        // EffectiveRuleset application seam. The cache
        // is app-lifetime (singleton); the resolver is scoped (it reads the
        // scoped override store and the per-request ContextResolver). Mirrors
        // the IRuleOverrideResolver → IRuleEngine chain above.
        services.AddSingleton<IEffectiveRulesetCache, EffectiveRulesetCache>();
        // The resolver is scoped and the cache is a singleton. The scoped side may hold the cache,
        // but the cache must never capture the resolver.
        services.AddScoped<IEffectiveRulesetResolver, EffectiveRulesetResolver>();

        // LayoutRuleset → EffectiveRuleset checkout/apply
        // migration. Scoped: it composes the transient fork service + the typed
        // diff viewer with the amended resolver.
        services.AddScoped<ILayoutRulesetMigrationService, LayoutRulesetMigrationService>();

        // EffectiveRuleset export/import. Both Scoped: they
        // compose the fork service plus the engine resolver/orchestrator. Export
        // sanitizes BaseRuleId refs to size-limited plain copies and gates
        // to Internal/Official; import forks immutable and advisory-diffs
        // via the diff viewer, never mutating the source.
        services.AddScoped<Services.RulebookEngine.Sharing.IRulebookExporter, Services.RulebookEngine.Sharing.RulebookExporter>();
        // Two unrelated IRulebookExporter interfaces exist, one in the sharing namespace and one
        // in Interfaces. Each is fully qualified in its registration so neither replaces the
        // other.
        services.AddScoped<IRulebookImporter, RulebookImporter>();

        // Authoring-side RuleImportValidator (wires the
        // previously UNREGISTERED RuleImportValidator + adds the IP/Internal checks).
        // Scoped: it reads the scoped engine definitions + the app-lifetime ruleset cache.
        services.AddScoped<ISystemRuleSeeder, SystemRuleSeeder>();
        // The leakage checker is scoped, so the scoped import validator can depend on it.
        services.AddScoped<IIpLeakageChecker, IpLeakageChecker>();
        services.AddScoped<IRuleImportValidator, RuleImportValidator>();
        services.AddScoped<IRuleImportDiffReconciler, RuleImportDiffReconciler>();
        // This registers the Interfaces.IRulebookExporter contract, not the sharing exporter
        // registered above.
        services.AddScoped<Interfaces.IRulebookExporter, Services.Rules.RulebookExporter>();

        // Content Import contract. Stateless
        // pure-parser; draft persistence lands later with the
        // RuleDraft* schema.
        services.AddScoped<Interfaces.Content.IContentBundleParser, Services.Content.Parsing.ContentBundleParser>();

        // The DOCTRINE — GROUP —
        // DOCTRINE notion: baseline/local additive intake over the same runtime
        // header/participant/run tables as RULESET-DISSOLUTION. Quietly hosted;
        // "GroupDefinition" user nomenclature is reserved for DOCTRINE — TERMS — *.
        services.AddScoped<Application.RailCommand.Groups.IGroupRegistry, Application.RailCommand.Groups.GroupRegistry>();

        // The movement-event write seam: one atomic transaction
        // persists the immutable SnapshotRun + its SnapshotRunParticipant members.
        services.AddScoped<Application.RailCommand.Groups.IMovementEventWriter, Application.RailCommand.Groups.MovementEventWriter>();

        // RspRc → OR migration converter (design §4.6 / plan §4.8).
        services.AddScoped<Application.Commands.Migration.RspRcOrManifestReader>();
        // The migration reader, assembler and discoverer are registered as concrete classes only.
        // Consumers must inject the classes themselves.
        services.AddScoped<Application.Commands.Migration.RspRcOrBundleAssembler>();
        services.AddScoped<Application.Commands.Migration.RspRcOrVariantDiscoverer>();

        // Webb prompts loaded from disk.
        // Path resolution: walks up from BaseDirectory towards the repo root
        // (anchored on `.git/`), joining the in-repo prompt folder at each level.
        // Throws DirectoryNotFoundException when the folder cannot be resolved.
        services.AddSingleton<IWebbPromptLoader>(sp =>
        {
            // This factory runs on the first resolve of the singleton, not at startup. A missing
            // prompt folder therefore surfaces as DirectoryNotFoundException from whatever first
            // requests IWebbPromptLoader.
            var logger = sp.GetRequiredService<ILogger<WebbPromptLoader>>();
            // The path is resolved once and then kept for the life of the process.
            var repoPromptDir = ResolveRepoRelativePath("docs/features/railcommand/authoring/prompts");
            return new WebbPromptLoader(logger, repoPromptDir);
        });

        // Grounding sources for /api/webb/respond.
        // Composed by TransientTownAuthoringService; each provider owns one
        // slice of authoritative context.
        services.AddScoped<IGroundingSourceProvider, RulebookStateProvider>();
        // This factory runs once per scope that resolves grounding providers, so the directory
        // walk repeats in each such scope. It throws at that point if the research folder cannot
        // be found.
        services.AddScoped<IGroundingSourceProvider>(sp => new ResearchMarkdownProvider(
            ResolveRepoRelativePath("docs/features/railcommand/_research")));
        services.AddScoped<IGroundingSourceProvider, UploadedDocProvider>();
        services.AddScoped<IGroundingSourceProvider, CausalStateProvider>();
        // WebSearch typed client reads Brave + SerpApi credentials from the `Webb` section.
        services.AddScoped<WebSearchProvider>();
        // This forwards to the scoped concrete WebSearchProvider, so code injecting either
        // WebSearchProvider or the provider sequence gets the same instance within a scope.
        services.AddScoped<IGroundingSourceProvider>(sp => sp.GetRequiredService<WebSearchProvider>());
        // The cost calculator is a singleton and the usage guard is scoped. The guard may use the
        // calculator, but not the other way round.
        services.AddSingleton<IWebbCostCalculator, WebbCostCalculator>();
        services.AddScoped<ITenantWebbUsageGuard, TenantWebbUsageGuard>();

        // Web Bot backend orchestrator.
        services.AddScoped<IWebbAuthoringService, WebbAuthoringService>();

        // Returned so calls can be chained on the same collection.
        return services;
    }

    /// <summary>
    /// Slim registration set for Azure Functions worker hosts.
    /// Registers only the Application services the 8 ported func handlers
    /// actually consume: <see cref="IFeatureService"/>, the CQRS dispatcher
    /// (so existing handlers don't need source edits), AutoMapper (the
    /// handlers inject <c>IMapper</c>), FluentValidation (handlers inject
    /// validators), MediatR-free CQRS handler set.
    /// Excludes the RailCommand-shell-only SignalR / prediction / rule-engine
    /// services that the Functions host has no business running.
    /// See docs/plans/the-final-demo.AZURE.plan.md §8.
    /// </summary>
    public static IServiceCollection AddApplicationForFunctions(this IServiceCollection services)
    {
        // This slim set registers no pipeline behaviors, memory cache, TimeProvider or rule
        // services. A handler that injects any of these cannot be resolved in this host unless the
        // host registers the service itself.
        var assembly = typeof(ServiceCollectionExtensions).Assembly;

        services.AddAutoMapper(cfg => cfg.AddMaps(assembly));
        services.AddValidatorsFromAssembly(assembly);
        services.RegisterHandlersForFunctions(typeof(SharedKernel.ICommandHandler<,>), assembly);
        // This uses the filtered scan, so the excluded handler names never reach this host's
        // container.
        services.RegisterHandlersForFunctions(typeof(SharedKernel.IQueryHandler<,>), assembly);

        // The dispatcher interfaces forward to one scoped instance, the same way as in the full
        // set.
        services.AddScoped<Common.Dispatcher>();
        services.AddScoped<Common.ICommandDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());
        services.AddScoped<Common.IQueryDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());
        services.AddScoped<Common.IDispatcher>(sp => sp.GetRequiredService<Common.Dispatcher>());

        services.AddScoped<IFeatureService, FeatureService>();

        return services;
    }

    /// <summary>
    /// Walks up the directory tree from <see cref="AppContext.BaseDirectory"/>
    /// until it finds an ancestor walking down to <paramref name="relativeFromRepoRoot"/>,
    /// or hits a directory containing <c>.git</c> (the repo root anchor) without finding the
    /// target. Throws if no resolution is possible.
    /// </summary>
    private static string ResolveRepoRelativePath(string relativeFromRepoRoot)
    {
        // Starts at AppContext.BaseDirectory and checks every ancestor. For example, from
        // repo/src/Api/bin/Debug/net10.0 it tries net10.0, then Debug, bin, Api and src, and
        // finally repo.
        var current = new DirectoryInfo(AppContext.BaseDirectory);
        while (current != null)
        {
            var candidate = System.IO.Path.Combine(current.FullName, relativeFromRepoRoot);
            // The target is checked before the .git anchor, so a target directly under the repo
            // root is still found.
            if (Directory.Exists(candidate))
                return candidate;
            // The search stops at the first ancestor holding .git, so nothing above the repo root
            // is searched. With no .git anywhere, the loop runs until the filesystem root has no
            // parent.
            if (Directory.Exists(System.IO.Path.Combine(current.FullName, ".git")))
                break; // Reached the repo root without finding the target.
            current = current.Parent;
        }
        // This is reached both when the walk stops at the anchor and when it runs past the
        // filesystem root.
        throw new DirectoryNotFoundException(
            $"Could not resolve repo-relative path '{relativeFromRepoRoot}' from {AppContext.BaseDirectory}");
    }

    /// <summary>
    /// Scans the assembly for non-abstract classes that implement the given open generic handler
    /// interface.
    /// </summary>
    private static void RegisterHandlers(this IServiceCollection services, Type handlerInterface, Assembly assembly)
    {
        // Assembly.GetTypes throws ReflectionTypeLoadException if any type in the assembly fails
        // to load, and that aborts the whole registration.
        var handlerTypes = assembly.GetTypes()
            .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface))
            .Where(t => !t.IsAbstract && !t.IsInterface)
            .ToList();

        // Each handler is also registered under its concrete type, so it can be injected by class
        // as well as by interface.
        foreach (var handler in handlerTypes)
        {
            // A class can close the handler interface several times, and each closing gets its own
            // registration.
            var interfaces = handler.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface);
            
            foreach (var iface in interfaces)
            {
                // Each service-type registration builds its own instance. One class registered
                // under two interfaces and under itself yields separate instances within the same
                // scope.
                services.AddScoped(iface, handler);
            }
            
            // Also register as concrete type
            services.AddScoped(handler);
        }
    }

    /// <summary>
    /// Same scan as RegisterHandlers, but it skips the handler names listed below.
    /// </summary>
    private static void RegisterHandlersForFunctions(this IServiceCollection services, Type handlerInterface, Assembly assembly)
    {
        // Functions whose handler names clash with RailCommand-only handlers
        // (e.g. UpdateUserPreferencesCommandHandler) are excluded by the function-host topology.
        var excludedHandlers = new HashSet<string>
        {
            "UpdateUserPreferencesCommandHandler",
            "UpdateUserPhotoPreferencesCommandHandler",
            "GetUserPreferencesQueryHandler",
            "GetUserPhotoPreferencesQueryHandler",
            "ChangePasswordCommandHandler"
        };

        // The name filter runs after the interface filter, so a listed name that implements
        // neither handler interface has no effect.
        var handlerTypes = assembly.GetTypes()
            .Where(t => t.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface))
            .Where(t => !t.IsAbstract && !t.IsInterface)
            .Where(t => !excludedHandlers.Contains(t.Name))
            .ToList();

        // Each remaining handler is registered per handler interface it closes, as in
        // RegisterHandlers.
        foreach (var handler in handlerTypes)
        {
            // As in the full scan, a handler closing the interface more than once gets one
            // registration per closing.
            var interfaces = handler.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerInterface);
            
            foreach (var iface in interfaces)
            {
                services.AddScoped(iface, handler);
            }
            
            // The concrete registration lets function code inject the handler class directly.
            services.AddScoped(handler);
        }
    }
}
