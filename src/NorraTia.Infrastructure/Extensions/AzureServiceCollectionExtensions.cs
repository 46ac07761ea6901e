using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Casey;
using NorraTia.Infrastructure.Data;
using NorraTia.Infrastructure.Repositories;
using NorraTia.Infrastructure.Services;
using NorraTia.Infrastructure.Services.Casey;

namespace NorraTia.Infrastructure.Extensions;

/// <summary>
/// Registers the infrastructure layer; each service is added here once, so later registrations of
/// the same interface elsewhere would override these.
/// </summary>
public static class AzureServiceCollectionExtensions
{
    /// <summary>
    /// Reads configuration once at registration time, so Redis, storage and connection choices are
    /// fixed at startup and do not follow later configuration reloads.
    /// </summary>
    public static IServiceCollection AddAzureInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        // EF DbContext — Azure SQL with retry policy

        var connectionString = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(
            configuration.GetConnectionString("DefaultConnection"))
        {
            ConnectRetryCount = 3,
            ConnectRetryInterval = 10
            
        }.ConnectionString;

        services.AddDbContext<TenantDbContext>(options =>
        {
            // Keep these options identical to the factory registration below, or contexts from the
            // factory behave differently from injected ones.
            options.UseSqlServer(connectionString, sqlOptions =>
            {
                // Null extra error numbers means only the provider's built-in transient errors are
                // retried, up to five times with delays capped at thirty seconds.
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: null);
                // Split queries issue one SQL statement per included collection, which avoids
                // cartesian row blow-up but gives no single-snapshot consistency across those
                // statements.
                sqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                // Sixty seconds applies per command, and each retry gets its own timeout, so a
                // failing call can take several minutes in total.
                sqlOptions.CommandTimeout(60);
            });

            // Only the exact string "Development" turns on sensitive data logging, which writes
            // parameter values into logs.
            if (configuration["Environment"] == "Development")
            {
                options.EnableSensitiveDataLogging();
                options.EnableDetailedErrors();
            }
        });

        // --- DbContext factory: creates independent TenantDbContext instances ---
        // Used where several queries run in parallel, since EF Core allows only one
        // enumeration per DbContext instance at a time.
        // Transient lifetime: each CreateDbContext() call produces a separate instance.
        services.AddDbContextFactory<TenantDbContext>(options =>
        {
            // Same provider settings as the scoped context above; the development logging flags
            // are not applied here.
            options.UseSqlServer(connectionString, sqlOptions =>
            {
                sqlOptions.EnableRetryOnFailure(
                    maxRetryCount: 5,
                    maxRetryDelay: TimeSpan.FromSeconds(30),
                    errorNumbersToAdd: null);
                sqlOptions.UseQuerySplittingBehavior(QuerySplittingBehavior.SplitQuery);
                sqlOptions.CommandTimeout(60);
            });
        }, ServiceLifetime.Transient);

        // Azure Blob Storage
        services.AddSingleton(sp =>
        {
            // A connection string wins over the account name; an empty value falls through to the
            // credential-based client.
            var conn = configuration["Azure:Storage:ConnectionString"];
            if (!string.IsNullOrEmpty(conn))
                return new BlobServiceClient(conn);

            // Use Managed Identity in Azure
            return new BlobServiceClient(
                new Uri($"https://{configuration["Azure:Storage:AccountName"]}.blob.core.windows.net"),
                new Azure.Identity.DefaultAzureCredential());
        });

        // Redis Cache - only register if Redis is enabled (prevents HTTP 502 on startup failures)
        var redisEnabled = configuration.GetValue<bool>("Redis:Enabled", true);
        // Redis is used only when enabled and a connection string exists; "Redis:Enabled" defaults
        // to true when absent.
        var redisConnectionString = configuration.GetConnectionString("Redis");

        if (redisEnabled && !string.IsNullOrEmpty(redisConnectionString))
        {
            // Redis is configured and enabled - use it for distributed caching
            services.AddSingleton<StackExchange.Redis.IConnectionMultiplexer>(sp =>
            {
                // Parse throws on a malformed string, but only when the multiplexer is first
                // resolved, not at registration.
                var config = StackExchange.Redis.ConfigurationOptions.Parse(redisConnectionString);

                // Production settings for Azure Redis
                config.AbortOnConnectFail = false; // Don't crash app if Redis unavailable at startup

                // With AbortOnConnectFail off, Connect returns a multiplexer that keeps retrying
                // in the background instead of throwing.
                return StackExchange.Redis.ConnectionMultiplexer.Connect(config);
            });
            // The cache service is scoped while the multiplexer it can draw on is a single shared
            // singleton.
            services.AddScoped<ICacheService, RedisCacheService>();
        }
        else
        {
            // Redis not configured or disabled - fall back to in-memory cache
            services.AddMemoryCache();
            // Use the in-memory service (no Redis dependency)
            services.AddScoped<ICacheService, InMemoryCacheService>();
        }

        // Application DbContext interface
        services.AddScoped<IApplicationDbContext>(sp => sp.GetRequiredService<TenantDbContext>());

        // Unit of Work
        services.AddScoped<IUnitOfWork, UnitOfWork>();

        // Generic Repository (for entities not in UnitOfWork)
        services.AddScoped(typeof(IRepository<>), typeof(GenericRepository<>));

        // Repositories
        services.AddScoped<OrganizationRepository>();
        // Repositories are registered as concrete types only, so they must be injected by class,
        // not by interface.
        services.AddScoped<RollingStockRepository>();
        services.AddScoped<PhotoRepository>();

        // Core Services
        services.AddSingleton<SecretManagerService>();
        // Forwarding to the concrete singleton keeps one instance for both the class and the
        // interface.
        services.AddSingleton<ISecretManagerService>(sp => sp.GetRequiredService<SecretManagerService>());

        services.AddScoped<IEmailService, EmailService>();

        // Storage: Local (dev) or Azure Blob (production)
        // Support both Aspire (ConnectionStrings:blobs) and standalone (Azure:Storage:ConnectionString)
        var blobConnectionString = configuration.GetConnectionString("blobs") ?? configuration["Azure:Storage:ConnectionString"];
        // The "blobs" connection string takes precedence; if both are empty, files go to local
        // storage.
        if (!string.IsNullOrEmpty(blobConnectionString))
        {
            // This choice ignores the account-name path of the blob client above, so managed
            // identity alone still selects local storage.
            services.AddScoped<IStorageService, AzureBlobStorageService>();
        }
        else
        {
            services.AddScoped<IStorageService, LocalFileStorageService>();
        }

        services.AddScoped<IInsurancePdfService, InsurancePdfService>();

        // Payments
        services.AddScoped<IStripeService, StripeService>();

        // Search (Azure AI Search or fallback)
        services.AddScoped<ISearchService, SearchService>();

        // QR Code & Public Access (IGX 2026)
        services.AddScoped<IQrCodeService, QrCodeService>();
        services.AddScoped<IPublicAccessService, PublicAccessService>();

        // AI — Azure OpenAI GPT-4o Vision + Ray Copilot (RailChat ADR-0178)
        services.AddSingleton(sp =>
        {
            var config = sp.GetRequiredService<IConfiguration>();
            // Resolved lazily, so a missing endpoint or key throws on first use of the client, not
            // at startup.
            var endpoint = config["AzureOpenAI:Endpoint"] ?? throw new InvalidOperationException("AzureOpenAI:Endpoint not configured");
            var apiKey = config["AzureOpenAI:ApiKey"] ?? throw new InvalidOperationException("AzureOpenAI:ApiKey not configured");
            // Key-based credential here, unlike the blob client which can use the default Azure
            // credential.
            return new Azure.AI.OpenAI.AzureOpenAIClient(new Uri(endpoint), new Azure.AzureKeyCredential(apiKey));
        });

        // --- Azure AIServices Speech + Translator (RailChat ADR-0179) ---
        // Configuration is bound from the "AzureAiServices" section.
        //
        // API key resolution order (per ADR-0179 D4 — the same AIServices resource key authenticates
        // Translator + Speech + OpenAI):
        //   1. AzureAiServices:ApiKey
        //   2. Fallback: AzureOpenAI:ApiKey
        services.AddOptions<NorraTia.Infrastructure.Services.AzureAi.AzureAiServicesOptions>()
            .Bind(configuration.GetSection("AzureAiServices"));

        // The key is looked up on every scope and throws then if neither key is set.
        services.AddScoped<IAzureTranslatorClient>(sp =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NorraTia.Infrastructure.Services.AzureAi.AzureAiServicesOptions>>();
            var apiKey = ResolveAzureAiServicesApiKey(sp.GetRequiredService<IConfiguration>());
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NorraTia.Infrastructure.Services.AzureAi.AzureTranslatorClient>>();
            return new NorraTia.Infrastructure.Services.AzureAi.AzureTranslatorClient(opts, apiKey, logger);
        });

        // Registered as the concrete type so the interface registration below can forward to it.
        services.AddScoped(sp =>
        {
            var opts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NorraTia.Infrastructure.Services.AzureAi.AzureAiServicesOptions>>();
            var apiKey = ResolveAzureAiServicesApiKey(sp.GetRequiredService<IConfiguration>());
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NorraTia.Infrastructure.Services.AzureAi.AzureSpeechClient>>();
            return new NorraTia.Infrastructure.Services.AzureAi.AzureSpeechClient(opts, apiKey, logger);
        });

        // Expose AzureSpeechClient under the IAzureSpeechClient interface as well; the concrete
        // class stays registered above so it can also be injected directly.
        services.AddScoped<IAzureSpeechClient>(sp => sp.GetRequiredService<NorraTia.Infrastructure.Services.AzureAi.AzureSpeechClient>());

        // --- FLUX.2 Pro Image Generation for Casey Avatar (ADR-0182) ---
        // Uses the same Azure AIServices key as the clients above.
        services.AddOptions<NorraTia.Infrastructure.Services.AzureAi.FluxImageGenerationOptions>()
            .Bind(configuration.GetSection("FluxImageGeneration"));

        // The named client's three-minute timeout covers the whole request, including any retries
        // done inside one call.
        services.AddHttpClient("FluxImageGeneration", client =>
        {
            // Outer client timeout 3 min to allow for slow image generation.
            client.Timeout = TimeSpan.FromMinutes(3);
        });

        // The factory hands out pooled handlers, so creating the client per scope does not exhaust
        // sockets.
        services.AddScoped<NorraTia.Application.Interfaces.IFluxImageGenerationClient>(sp =>
        {
            var httpClient = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>()
                .CreateClient("FluxImageGeneration");
            var aiOpts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NorraTia.Infrastructure.Services.AzureAi.AzureAiServicesOptions>>();
            var fluxOpts = sp.GetRequiredService<Microsoft.Extensions.Options.IOptions<NorraTia.Infrastructure.Services.AzureAi.FluxImageGenerationOptions>>();
            var apiKey = ResolveAzureAiServicesApiKey(sp.GetRequiredService<IConfiguration>());
            var logger = sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<NorraTia.Infrastructure.Services.AzureAi.FluxImageGenerationClient>>();
            // Image generation shares the AIServices key resolution used by speech and
            // translation.
            return new NorraTia.Infrastructure.Services.AzureAi.FluxImageGenerationClient(
                httpClient, aiOpts, fluxOpts, apiKey, logger);
        });

        services.AddScoped<ICaseyAvatarService, CaseyAvatarService>();

        services.AddScoped<GPT4oVisionService>();
        // Both vision interfaces forward to one scoped instance, so they share state within a
        // request.
        services.AddScoped<IVisionService>(sp => sp.GetRequiredService<GPT4oVisionService>());
        services.AddScoped<IVisionAnalysisService>(sp => sp.GetRequiredService<GPT4oVisionService>());

        // Valuation Service (IGX 2026)
        // PhotoTaxonomyService (IGX 2026)
        services.AddScoped<IValuationService, ValuationService>();
        services.AddScoped<IPhotoTaxonomyService, PhotoTaxonomyService>();

        // Tenant Service (provides access to current tenant ID)
        services.AddScoped<ITenantService, TenantService>();

        // HttpContextAccessor (required by TenantService)
        services.AddHttpContextAccessor();

        // Dispatcher (CQRS pattern for handler messaging)
        services.AddScoped<Dispatcher>();
        // All three dispatcher interfaces resolve to the same scoped Dispatcher within a request.
        services.AddScoped<IDispatcher>(sp => sp.GetRequiredService<Dispatcher>());
        services.AddScoped<IRequestDispatcher>(sp => sp.GetRequiredService<Dispatcher>());
        services.AddScoped<ICommandDispatcher>(sp => sp.GetRequiredService<Dispatcher>());

        return services;
    }

    /// <summary>
    /// Resolves the Azure AIServices API key used by the Speech, Translator and image generation clients.
    /// <para>
    /// Prefers <c>AzureAiServices:ApiKey</c> and falls back to <c>AzureOpenAI:ApiKey</c>
    /// (per ADR-0179 D4 these are the same key).
    /// </para>
    /// <para>
    /// Throws if neither source has a value — that's a configuration error, not a transient state.
    /// </para>
    /// </summary>
    private static string ResolveAzureAiServicesApiKey(IConfiguration configuration)
    {
        // A key that is present but whitespace falls back to the second setting; if that is also
        // blank, it fails the check below.
        var apiKey = configuration["AzureAiServices:ApiKey"];
        if (string.IsNullOrWhiteSpace(apiKey))
            apiKey = configuration["AzureOpenAI:ApiKey"];
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            throw new InvalidOperationException(
                "Azure AIServices API key not configured. Set either 'AzureAiServices:ApiKey' " +
                "or 'AzureOpenAI:ApiKey' (per ADR-0179 D4, this is the same key — the AIServices " +
                "resource `norratia-openai` is kind=AIServices and a single key authenticates " +
                "Translator + Speech + OpenAI).");
        }
        return apiKey;
    }
}
