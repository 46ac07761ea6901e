/*
 * Reports the application's build identity and checks whether the database schema is new enough
 * for it. The constructor reads the assembly version once into two cached strings, a full form and
 * a major.minor.build display form, which the getters return unchanged. GetVersionInfoAsync
 * combines those with a Git SHA, a build date, the active schema row and a configured minimum,
 * while GetSchemaVersionAsync and IsFeatureAvailableAsync answer narrower schema questions. Each
 * database lookup opens its own short-lived context from the factory, and the public async methods
 * catch their failures and return fallback values (version 0, false or a default result) instead
 * of throwing.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Models;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Provides version information and schema compatibility checking
/// </summary>
public class VersionService : IVersionService
{
    private readonly ILogger<VersionService> _logger;
    private readonly IDbContextFactory<TenantDbContext> _dbContextFactory;
    private readonly IConfiguration _configuration;
    private readonly IHostEnvironment _environment;
    private readonly string _appVersion;
    private readonly string _displayVersion;

    public VersionService(
        ILogger<VersionService> logger,
        IDbContextFactory<TenantDbContext> dbContextFactory,
        IConfiguration configuration,
        IHostEnvironment environment)
    {
        _logger = logger;
        _dbContextFactory = dbContextFactory;
        _configuration = configuration;
        _environment = environment;

        // Get version from assembly
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var fileVersionAttribute = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>();
        
        if (fileVersionAttribute != null)
        {
            _appVersion = fileVersionAttribute.Version;
            
            // Extract simple version (strip build/revision for display)
            var versionParts = _appVersion.Split('.');
            _displayVersion = versionParts.Length >= 3 
                ? $"{versionParts[0]}.{versionParts[1]}.{versionParts[2]}"
                : _appVersion;
        }
        else
        {
            // Fallback to AssemblyVersion
            var version = assembly.GetName().Version;
            // Used only when no file version attribute exists; with no version at all, both
            // strings become zeros.
            _appVersion = version != null 
                ? $"{version.Major}.{version.Minor}.{version.Build}.{version.Revision}"
                : "0.0.0.0";
            _displayVersion = version != null
                ? $"{version.Major}.{version.Minor}.{version.Build}"
                : "0.0.0";
        }
    }

    /// <inheritdoc />
    public async Task<VersionInfo> GetVersionInfoAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Get assembly info
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var assemblyVersion = assembly.GetName().Version;
            // Empty string when the attribute is absent, so the '+' check below falls through to
            // the environment variable.
            var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";

            // Get Git SHA from environment variable or informational version
            var gitSha = "unknown";
            if (informationalVersion.Contains('+'))
            {
                // Takes the text after the first '+'; for "2.5.1+4f9c0a1e77d2" that is
                // "4f9c0a1e77d2". If a second '+' follows, only the segment between the two is
                // kept.
                gitSha = informationalVersion.Split('+')[1];
            }
            else
            {
                // If GIT_SHA is unset the value stays "unknown", which is seven characters and
                // passes through the truncation below unchanged.
                gitSha = Environment.GetEnvironmentVariable("GIT_SHA") ?? "unknown";
            }

            // Truncate to 7 characters for display
            var gitShaShort = gitSha.Length > 7 ? gitSha[..7] : gitSha;

            // Get build date
            var buildDateStr = Environment.GetEnvironmentVariable("BUILD_DATE");
            // A missing or unparsable BUILD_DATE yields the current UTC time, so the reported date
            // is then the time of this call, not of the build; TryParse reads the value with the
            // current culture's format.
            var buildDate = DateTime.TryParse(buildDateStr, out var parsedDate)
                ? parsedDate
                : DateTime.UtcNow;

            // Get schema version from database
            var schemaVersion = await GetSchemaVersionAsync(cancellationToken);

            // Get schema details
            var schemaInfo = await GetSchemaInfoAsync(cancellationToken);

            // Get minimum required schema version from config
            var minSchemaVersion = _configuration.GetValue<int>("App:MinSchemaVersion", 10);

            // Check compatibility
            var isCompatible = schemaVersion >= minSchemaVersion;
            var compatibilityMessage = isCompatible
                ? $"Schema v{schemaVersion} is compatible with app (requires v{minSchemaVersion}+)"
                : $"❌ Schema v{schemaVersion} is TOO OLD! App requires v{minSchemaVersion}+";

            var versionInfo = new VersionInfo
            {
                AppVersion = _appVersion,
                DisplayVersion = _displayVersion,
                SchemaVersion = schemaVersion,
                MinSchemaVersion = minSchemaVersion,
                GitSha = gitShaShort,
                GitShaFull = gitSha,
                BuildDate = buildDate,
                Environment = _environment.EnvironmentName,
                RuntimeVersion = RuntimeInformation.FrameworkDescription,
                SchemaCompatible = isCompatible,
                CompatibilityMessage = compatibilityMessage,
                SchemaDescription = schemaInfo?.Description,
                SchemaAppliedDate = schemaInfo?.AppliedDate
            };

            _logger.LogInformation(
                "Version Info: App={AppVersion}, Schema={SchemaVersion}, Compatible={Compatible}",
                versionInfo.AppVersion,
                versionInfo.SchemaVersion,
                versionInfo.SchemaCompatible);

            return versionInfo;
        }
        catch (Exception ex)
        {
            // The fallback result keeps the cached version strings and environment, marks the
            // schema incompatible and puts the exception message in CompatibilityMessage; every
            // other field keeps VersionInfo's default.
            _logger.LogError(ex, "Error getting version information");
            
            // Return safe defaults on error
            return new VersionInfo
            {
                AppVersion = _appVersion,
                DisplayVersion = _displayVersion,
                Environment = _environment.EnvironmentName,
                SchemaVersion = 0,
                SchemaCompatible = false,
                CompatibilityMessage = $"Error retrieving version: {ex.Message}"
            };
        }
    }

    /// <inheritdoc />
    public async Task<int> GetSchemaVersionAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A fresh context for this call only, disposed when the method returns; nothing is
            // shared with GetSchemaInfoAsync.
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            
            // Check if SchemaVersion table exists
            var tableExists = await dbContext.Database
                .SqlQuery<int>($@"
                    SELECT COUNT(*) AS Value
                    FROM INFORMATION_SCHEMA.TABLES
                    WHERE TABLE_SCHEMA = 'dbo'
                    AND TABLE_NAME = 'SchemaVersion'")
                .FirstOrDefaultAsync(cancellationToken) > 0;

            // A missing table marks a database from before version tracking; returning here keeps
            // the second query from running against a table that does not exist.
            if (!tableExists)
            {
                _logger.LogWarning("SchemaVersion table does not exist - assuming version 0 (pre-versioning)");
                return 0;
            }

            // Query the current schema version
            // When no row is active, FirstOrDefaultAsync returns 0 for int, the same value as the
            // missing-table case.
            return await dbContext.Database
                .SqlQuery<int>($@"
                    SELECT TOP 1 Version AS Value
                    FROM SchemaVersion
                    WHERE IsActive = 1
                    ORDER BY Version DESC")
                .FirstOrDefaultAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Any failure, including a connection error, reads as version 0, so callers cannot
            // tell an unreachable database from an unversioned one.
            _logger.LogError(ex, "Error getting schema version - assuming version 0");
            return 0; // Safe fallback
        }
    }

    /// <inheritdoc />
    public async Task<bool> IsFeatureAvailableAsync(
        int minSchemaVersion,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // GetSchemaVersionAsync returns 0 on its own failures, so a database error arrives
            // here as version 0: a feature needing v1 or higher reports unavailable, while a
            // minimum of 0 or less reports available.
            var currentVersion = await GetSchemaVersionAsync(cancellationToken);
            var isAvailable = currentVersion >= minSchemaVersion;

            if (!isAvailable)
            {
                _logger.LogDebug(
                    "Feature requires schema v{MinVersion} but current is v{CurrentVersion} - feature unavailable",
                    minSchemaVersion,
                    currentVersion);
            }

            return isAvailable;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error checking feature availability for schema v{MinVersion}",
                minSchemaVersion);
            return false; // Safe default: feature not available on error
        }
    }

    /// <inheritdoc />
    public string GetAppVersion()
    {
        return _appVersion;
    }

    /// <inheritdoc />
    public string GetDisplayVersion()
    {
        return _displayVersion;
    }

    /// <summary>
    /// Helper method to get detailed schema information
    /// </summary>
    private async Task<SchemaVersionInfo?> GetSchemaInfoAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var dbContext = await _dbContextFactory.CreateDbContextAsync(cancellationToken);
            
            // Rows are mapped to SchemaVersionInfo by column name, so its property names must keep
            // matching the selected columns.
            return await dbContext.Database
                .SqlQuery<SchemaVersionInfo>($@"
                    SELECT TOP 1
                        Version,
                        AppliedDate,
                        AppliedBy,
                        Description,
                        GitSha
                    FROM SchemaVersion
                    WHERE IsActive = 1
                    ORDER BY Version DESC")
                .FirstOrDefaultAsync(cancellationToken);
        }
        catch
        {
            // A missing table, a failed query or a cancelled token all yield null here instead of
            // an exception, and nothing is logged.
            return null;
        }
    }

    /// <summary>
    /// Internal class for deserializing schema version info from database
    /// </summary>
    private class SchemaVersionInfo
    {
        /// <summary>
        /// Holds one active SchemaVersion row; of its fields, only Description and AppliedDate are
        /// passed on to VersionInfo.
        /// </summary>
        public int Version { get; set; }
        public DateTime AppliedDate { get; set; }
        public string AppliedBy { get; set; } = string.Empty;
        public string? Description { get; set; }
        public string? GitSha { get; set; }
    }
}
