/*
 * Layers settings from the SystemSettings table of TenantDbContext into the configuration system.
 * The extension method parks a service provider in the builder's Properties and registers a
 * source; Build turns that source into a provider that shares the provider's scope factory. Load
 * performs one synchronous read and, when ReloadInterval has a value, schedules repeated reads
 * that replace Data and raise the reload signal. Dispose halts the schedule.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Configuration;

/// <summary>
/// Configuration provider that loads settings from the database.
/// Supports automatic reloading on a configurable interval.
/// </summary>
public class DatabaseConfigurationProvider : ConfigurationProvider, IDisposable
{
    private readonly DatabaseConfigurationSource _source;
    private readonly ILogger<DatabaseConfigurationProvider> _logger;
    /// <summary>
    /// Every load creates its own scope from this provider rather than holding one context for the
    /// object's lifetime.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Remains null if ReloadInterval is null or if the first load throws before the timer is
    /// created.
    /// </summary>
    private Timer? _reloadTimer;
    private bool _disposed;

    public DatabaseConfigurationProvider(
        DatabaseConfigurationSource source,
        IServiceProvider serviceProvider,
        ILogger<DatabaseConfigurationProvider> logger)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public override void Load()
    {
        // Startup failures are logged only; the provider then contributes no keys and never starts
        // reloading.
        try
        {
            LoadAsync().GetAwaiter().GetResult();

            if (_source.ReloadInterval.HasValue)
            {
                // Both dueTime and period take the interval, so with 10 minutes reloads occur at
                // 10, 20, 30 minutes and so on after Load. The callback waits synchronously for
                // ReloadAsync, which never lets an exception out.
                _reloadTimer = new Timer(
                    _ => ReloadAsync().GetAwaiter().GetResult(),
                    null,
                    _source.ReloadInterval.Value,
                    _source.ReloadInterval.Value);

                _logger.LogInformation("Database configuration provider started with reload interval: {Interval}", _source.ReloadInterval.Value);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to load configuration from database during startup");
        }
    }

    private async Task LoadAsync()
    {
        // Disposing the scope at method exit also disposes the TenantDbContext.
        using var scope = _serviceProvider.CreateScope();
        var context = scope.ServiceProvider.GetRequiredService<TenantDbContext>();

        try
        {
            // Only rows with IsEncrypted false are fetched, without change tracking.
            var settings = await context.SystemSettings
                .AsNoTracking()
                .Where(s => !s.IsEncrypted)
                .ToListAsync();

            // Case-insensitive keys make "Feature:On" and "feature:on" the same entry; the last
            // row read wins.
            var configData = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            foreach (var setting in settings)
            {
                // Null, empty or whitespace values leave the key out, so a value for that key from
                // another configuration source is not overridden.
                if (string.IsNullOrWhiteSpace(setting.Value))
                {
                    continue;
                }

                configData[setting.Key] = setting.Value;
                _logger.LogDebug("Loaded setting from database: {Key}", setting.Key);
            }

            // The whole dictionary is swapped in, so keys removed from the table vanish on the
            // next successful load.
            Data = configData!;
            _logger.LogInformation("Loaded {Count} settings from database", settings.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading configuration from database");
            // The exception reaches the caller with Data left unchanged, since the assignment
            // above was never reached.
            throw;
        }
    }

    private async Task ReloadAsync()
    {
        // Both the timer and ReloadConfigurationAsync stop here once Dispose has run.
        if (_disposed)
            return;

        try
        {
            _logger.LogDebug("Reloading configuration from database...");
            await LoadAsync();
            // Signals IConfiguration change listeners; runs only after LoadAsync has succeeded.
            OnReload();
            _logger.LogInformation("Configuration reloaded from database successfully");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error reloading configuration from database");
        }
    }

    /// <summary>
    /// Manual reload with the same error swallowing and disposal check as the timer path.
    /// </summary>
    public Task ReloadConfigurationAsync() => ReloadAsync();

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is raised first so a timer callback already in flight returns early instead of
        // loading again.
        _disposed = true;
        _reloadTimer?.Dispose();
    }
}

/// <summary>
/// Configuration source for database-stored configuration.
/// </summary>
public class DatabaseConfigurationSource : IConfigurationSource
{
    public TimeSpan? ReloadInterval { get; set; }

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        // Build throws InvalidOperationException unless the builder's Properties hold an
        // IServiceProvider under "Services".
        if (!builder.Properties.TryGetValue("Services", out var servicesObj) ||
            servicesObj is not IServiceProvider serviceProvider)
        {
            throw new InvalidOperationException(
                "ServiceProvider not found in configuration builder. " +
                "Ensure AddDatabaseConfiguration is called after services are built.");
        }

        // GetRequiredService throws if no ILoggerFactory is registered in that provider.
        var logger = serviceProvider.GetRequiredService<ILoggerFactory>()
            .CreateLogger<DatabaseConfigurationProvider>();

        return new DatabaseConfigurationProvider(this, serviceProvider, logger);
    }
}

/// <summary>
/// Extension methods for adding database configuration.
/// </summary>
public static class DatabaseConfigurationExtensions
{
    /// <summary>
    /// Adds database configuration provider to the configuration builder.
    /// Should be called after services are built.
    /// </summary>
    public static IConfigurationBuilder AddDatabaseConfiguration(
        this IConfigurationBuilder builder,
        IServiceProvider serviceProvider,
        TimeSpan? reloadInterval = null)
    {
        // Overwrites any earlier "Services" entry, so a source built from this builder afterwards
        // uses this provider.
        builder.Properties["Services"] = serviceProvider;

        var source = new DatabaseConfigurationSource
        {
            ReloadInterval = reloadInterval
        };

        builder.Add(source);

        return builder;
    }
}
