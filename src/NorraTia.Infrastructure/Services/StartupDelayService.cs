using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// A hosted service that introduces delays during startup to simulate dependency availability.
/// This helps test real-world scenarios where services start before their dependencies are ready.
/// The delays are configurable via configuration settings.
/// </summary>
public class StartupDelayService : IHostedService
{
    private readonly ILogger<StartupDelayService> _logger;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;
    private readonly IHostEnvironment _environment;
    private readonly int _vaultDelaySeconds;
    private readonly int _databaseDelaySeconds;
    
    /// <summary>
    /// Gets a value indicating whether Key Vault is ready for connections.
    /// </summary>
    public static bool IsVaultReady { get; private set; }
    
    /// <summary>
    /// Gets a value indicating whether Database is ready for connections.
    /// </summary>
    public static bool IsDatabaseReady { get; private set; }
    
    /// <summary>
    /// Gets the time at which the service was created.
    /// </summary>
    public static DateTime StartupTime { get; private set; }
    
    /// <summary>
    /// Gets the current status message for Key Vault.
    /// </summary>
    public static string VaultStatus { get; private set; } = "Initializing";
    
    /// <summary>
    /// Gets the current status message for Database.
    /// </summary>
    public static string DatabaseStatus { get; private set; } = "Initializing";
    
    public StartupDelayService(
        ILogger<StartupDelayService> logger, 
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        IHostEnvironment environment)
    {
        _logger = logger;
        _configuration = configuration;
        _environment = environment;
        
        // For Development environment, use shorter delays for faster inner-loop development
        // For other environments (Azure), use longer delays to properly test dependency handling
        if (environment.IsDevelopment())
        {
            _vaultDelaySeconds = configuration.GetValue<int>("StartupDelay:VaultSeconds", 5);
            _databaseDelaySeconds = configuration.GetValue<int>("StartupDelay:DatabaseSeconds", 10);
        }
        else
        {
            _vaultDelaySeconds = configuration.GetValue<int>("StartupDelay:VaultSeconds", 60);
            _databaseDelaySeconds = configuration.GetValue<int>("StartupDelay:DatabaseSeconds", 90);
        }
        // The readiness flags are static, so StartupTime and the flags are shared by every
        // instance in the process, and the latest constructor call resets the uptime origin.
        StartupTime = DateTime.UtcNow;
    }
    
    /// <summary>
    /// The host awaits StartAsync, so startup is held for the longer of the two delays, for example
    /// 90 s outside Development with the defaults.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting delayed initialization service...");
        
        // Introduce delays to simulate dependency availability
        var vaultTask = DelayVaultInitialization(cancellationToken);
        var databaseTask = DelayDatabaseInitialization(cancellationToken);
        
        // Wait for both delays to complete
        await Task.WhenAll(vaultTask, databaseTask);
        
        _logger.LogInformation("All services are ready. Vault: {VaultReady}, Database: {DatabaseReady}", 
            IsVaultReady, IsDatabaseReady);
    }
    
    private async Task DelayVaultInitialization(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Delaying Key Vault initialization for {Seconds} seconds...", _vaultDelaySeconds);
        VaultStatus = $"Waiting {_vaultDelaySeconds}s for Azure Key Vault availability";
        
        // A negative configured value makes TimeSpan.FromSeconds produce a negative delay, which
        // Task.Delay rejects unless it is exactly -1 ms, so startup throws.
        await Task.Delay(TimeSpan.FromSeconds(_vaultDelaySeconds), cancellationToken);
        
        IsVaultReady = true;
        VaultStatus = "Ready";
        _logger.LogInformation("Key Vault delay complete. Ready to connect.");
    }
    
    private async Task DelayDatabaseInitialization(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Delaying database initialization for {Seconds} seconds...", _databaseDelaySeconds);
        DatabaseStatus = $"Waiting {_databaseDelaySeconds}s for SQL Database availability";
        
        await Task.Delay(TimeSpan.FromSeconds(_databaseDelaySeconds), cancellationToken);
        
        IsDatabaseReady = true;
        DatabaseStatus = "Ready";
        _logger.LogInformation("Database delay complete. Ready to connect.");
    }
    
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Startup delay service stopping.");
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Gets the current readiness status of all dependencies.
    /// </summary>
    public static (bool IsReady, string Message) GetReadinessStatus()
    {
        // Measured from construction, not from when StartAsync ran, so uptime includes any time
        // before the delays began.
        var uptime = (int)(DateTime.UtcNow - StartupTime).TotalSeconds;
        
        // Both flags must be true. For example, when Vault is ready and the database is not, this
        // returns "Uptime: 70s, Vault: Ready, Database: Waiting 90s for SQL Database
        // availability".
        if (IsVaultReady && IsDatabaseReady)
        {
            return (true, $"All services ready. Uptime: {uptime}s");
        }
        
        var messages = new List<string>();
        messages.Add($"Uptime: {uptime}s");
        
        if (!IsVaultReady)
        {
            messages.Add($"Vault: {VaultStatus}");
        }
        else
        {
            messages.Add("Vault: Ready");
        }
        
        if (!IsDatabaseReady)
        {
            messages.Add($"Database: {DatabaseStatus}");
        }
        else
        {
            messages.Add("Database: Ready");
        }
        
        return (false, string.Join(", ", messages));
    }
}
