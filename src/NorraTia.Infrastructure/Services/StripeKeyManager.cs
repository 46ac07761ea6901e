/*
 * Resolves the tenant's Stripe secret and publishable keys, preferring IConfiguration values and
 * otherwise reading a named key set from the SystemSettings table. Keys stored by this class are
 * protected with ASP.NET Core Data Protection. Rotation checks the new keys' prefixes, probes the
 * Stripe balance endpoint with the new secret key, writes both keys as "{keyName}:SecretKey" and
 * "{keyName}:PublishableKey", points "Stripe:ActiveKeyName" at the new name, and inserts an audit
 * row. All reads and writes share one TenantDbContext and one protector with a fixed purpose
 * string. The audit rows also feed the history and metadata queries.
 */
using Microsoft.AspNetCore.DataProtection;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using Stripe;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Manages Stripe API key retrieval and rotation with encrypted storage
/// </summary>
public class StripeKeyManager : IStripeKeyManager
{
    /// <summary>
    /// Shared by every query and write here; each private write method calls SaveChangesAsync
    /// itself rather than batching with the others.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IDataProtectionProvider _dataProtection;
    private readonly IConfiguration _configuration;
    private readonly ILogger<StripeKeyManager> _logger;
    /// <summary>
    /// Created once in the constructor; Protect in StoreEncryptedKeyAsync and every Unprotect call
    /// rely on this same instance's purpose.
    /// </summary>
    private readonly IDataProtector _protector;

    public StripeKeyManager(
        TenantDbContext context,
        IDataProtectionProvider dataProtection,
        IConfiguration configuration,
        ILogger<StripeKeyManager> logger)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _dataProtection = dataProtection ?? throw new ArgumentNullException(nameof(dataProtection));
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // Payloads protected under this purpose string can only be unprotected by a protector with
        // the same purpose, so changing the string makes every stored key unreadable.
        _protector = _dataProtection.CreateProtector("NorraTia.StripeKeys.v1");
    }

    /// <summary>
    /// Get the currently active Stripe secret key from database or configuration
    /// </summary>
    public async Task<string?> GetActiveSecretKeyAsync(CancellationToken cancellationToken = default)
    {
        // Any failure, including a database error or an Unprotect exception, is logged and
        // returned as null rather than thrown.
        try
        {
            // First try to get from configuration (takes precedence)
            var configKey = _configuration["Stripe:SecretKey"];
            // An empty configuration value counts as absent and falls through to the database; a
            // configured value is returned as plain text with no decryption.
            if (!string.IsNullOrEmpty(configKey))
            {
                return configKey;
            }

            // Then try to get from database (encrypted storage)
            var activeKeyName = await GetActiveKeyNameAsync(cancellationToken);
            // GetActiveKeyNameAsync falls back to "Stripe" when the row or its value is null, so
            // this branch is reached only when the stored name is an empty string.
            if (string.IsNullOrEmpty(activeKeyName))
            {
                _logger.LogWarning("No active Stripe key configured");
                return null;
            }

            // The lookup key is composed from the active name: "Stripe" gives "Stripe:SecretKey",
            // and after rotating to "prod2" it gives "prod2:SecretKey". Rows with IsEncrypted
            // false are returned as stored.
            var setting = await _context.SystemSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == $"{activeKeyName}:SecretKey", cancellationToken);

            if (setting == null)
            {
                _logger.LogWarning("Active Stripe secret key not found in database: {KeyName}", activeKeyName);
                return null;
            }

            // Decrypt if encrypted
            return setting.IsEncrypted
                ? _protector.Unprotect(setting.Value)
                : setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving active Stripe secret key");
            return null;
        }
    }

    /// <summary>
    /// Get the currently active Stripe publishable key from database or configuration
    /// </summary>
    public async Task<string?> GetActivePublishableKeyAsync(CancellationToken cancellationToken = default)
    {
        // Follows the same order as GetActiveSecretKeyAsync, using "Stripe:PublishableKey" in
        // configuration and the ":PublishableKey" suffix in the database.
        try
        {
            // First try to get from configuration (takes precedence)
            var configKey = _configuration["Stripe:PublishableKey"];
            if (!string.IsNullOrEmpty(configKey))
            {
                return configKey;
            }

            // Then try to get from database (encrypted storage)
            var activeKeyName = await GetActiveKeyNameAsync(cancellationToken);
            // Unlike the secret-key path, an empty active name returns null here without logging a
            // warning.
            if (string.IsNullOrEmpty(activeKeyName))
            {
                return null;
            }

            var setting = await _context.SystemSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == $"{activeKeyName}:PublishableKey", cancellationToken);

            if (setting == null)
            {
                _logger.LogWarning("Active Stripe publishable key not found in database: {KeyName}", activeKeyName);
                return null;
            }

            // Decrypt if encrypted
            return setting.IsEncrypted
                ? _protector.Unprotect(setting.Value)
                : setting.Value;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving active Stripe publishable key");
            return null;
        }
    }

    /// <summary>
    /// Rotate Stripe API keys with full audit trail
    /// </summary>
    public async Task<StripeKeyRotationResult> RotateKeysAsync(
        string newSecretKey,
        string newPublishableKey,
        string keyName,
        string rotatedBy,
        string? reason = null,
        CancellationToken cancellationToken = default)
    {
        // The result is built up front, so every early return carries the requested name and the
        // start time; Success keeps its default unless the whole sequence finishes.
        var result = new StripeKeyRotationResult
        {
            NewKeyName = keyName,
            RotationTimestamp = DateTime.UtcNow
        };

        // Format and name failures return before anything is logged or audited; only failures from
        // the Stripe probe onward produce an audit row.
        try
        {
            // Validate input keys
            if (string.IsNullOrWhiteSpace(newSecretKey) || !newSecretKey.StartsWith("sk_"))
            {
                result.ErrorMessage = "Invalid secret key format. Must start with 'sk_'";
                return result;
            }

            if (string.IsNullOrWhiteSpace(newPublishableKey) || !newPublishableKey.StartsWith("pk_"))
            {
                result.ErrorMessage = "Invalid publishable key format. Must start with 'pk_'";
                return result;
            }

            // The name is checked after both key prefixes, so a request with a bad key and a blank
            // name reports only the key problem.
            if (string.IsNullOrWhiteSpace(keyName))
            {
                result.ErrorMessage = "Key name is required";
                return result;
            }

            _logger.LogInformation(
                "Starting Stripe key rotation to {KeyName} by {RotatedBy}",
                keyName, rotatedBy);

            // Validate new keys by testing against Stripe API
            var validationResult = await ValidateKeysAsync(newSecretKey, newPublishableKey, cancellationToken);
            // A failed probe is audited as a failed rotation; the stored keys and the active name
            // are left untouched.
            if (!validationResult.IsValid)
            {
                result.ErrorMessage = $"Key validation failed: {validationResult.ErrorMessage}";
                await CreateAuditRecordAsync(keyName, rotatedBy, reason, false, result.ErrorMessage, cancellationToken);
                return result;
            }

            // Store new keys encrypted in database
            await StoreEncryptedKeyAsync($"{keyName}:SecretKey", newSecretKey, "Stripe", rotatedBy, cancellationToken);
            // Both keys are written before the active name moves, so readers keep resolving the
            // previous set until SetActiveKeyNameAsync saves. Each write saves separately, so an
            // exception between them leaves the secret key updated while the publishable key is
            // not.
            await StoreEncryptedKeyAsync($"{keyName}:PublishableKey", newPublishableKey, "Stripe", rotatedBy, cancellationToken);

            // Update active key name
            await SetActiveKeyNameAsync(keyName, rotatedBy, cancellationToken);

            // Trigger configuration reload
            var reloadSuccessful = await TriggerConfigurationReloadAsync();
            // TriggerConfigurationReloadAsync catches its own errors, and a false result here is
            // only logged; the rotation still reports success because the keys are already
            // persisted.
            if (!reloadSuccessful)
            {
                _logger.LogWarning("Configuration reload trigger failed, but keys are stored");
            }

            // Create audit record
            var auditRecord = await CreateAuditRecordAsync(keyName, rotatedBy, reason, true, null, cancellationToken);

            // AuditRecordId is read from the entity after CreateAuditRecordAsync has saved it.
            result.Success = true;
            result.AuditRecordId = auditRecord.Id;

            _logger.LogInformation(
                "✅ Stripe key rotation complete: {KeyName} by {RotatedBy}. Audit ID: {AuditId}",
                keyName, rotatedBy, auditRecord.Id);

            return result;
        }
        catch (Exception ex)
        {
            // The audit row stores the bare exception message, while the result gets a "Rotation
            // failed:" prefix. If this audit insert itself throws, that exception reaches the
            // caller.
            _logger.LogError(ex, "Error during Stripe key rotation");
            result.ErrorMessage = $"Rotation failed: {ex.Message}";

            await CreateAuditRecordAsync(keyName, rotatedBy, reason, false, ex.Message, cancellationToken);
            return result;
        }
    }

    /// <summary>
    /// Get recent key rotation audit history
    /// </summary>
    public async Task<List<StripeKeyRotationAuditDto>> GetRotationHistoryAsync(
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        // Rows are sorted newest first by InitiatedAt and capped at limit, with the projection
        // done in the query. Success is true only for Status "Completed", the value
        // CreateAuditRecordAsync writes on success.
        return await _context.StripeKeyRotationAudits
            .AsNoTracking()
            .OrderByDescending(a => a.InitiatedAt)
            .Take(limit)
            .Select(a => new StripeKeyRotationAuditDto
            {
                Id = a.Id,
                KeyName = a.ToKeyName,
                RotatedBy = a.InitiatedBy,
                Reason = a.Notes,
                RotationDate = a.InitiatedAt,
                Success = a.Status == "Completed",
                ErrorMessage = a.ErrorMessage
            })
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Validate that current keys are properly configured and working
    /// </summary>
    public async Task<StripeKeyValidationResult> ValidateActiveKeysAsync(CancellationToken cancellationToken = default)
    {
        // Uses the getters' precedence, so configuration keys are the ones checked whenever they
        // are set. A null from either getter, whether the key is missing or decryption failed,
        // stops here without a Stripe call.
        var secretKey = await GetActiveSecretKeyAsync(cancellationToken);
        var publishableKey = await GetActivePublishableKeyAsync(cancellationToken);

        if (string.IsNullOrEmpty(secretKey) || string.IsNullOrEmpty(publishableKey))
        {
            return new StripeKeyValidationResult
            {
                IsValid = false,
                ErrorMessage = "Active keys not found in configuration"
            };
        }

        // This makes a live Stripe API call with the active secret key.
        return await ValidateKeysAsync(secretKey, publishableKey, cancellationToken);
    }

    /// <summary>
    /// Get metadata about the currently active key set
    /// </summary>
    public async Task<StripeKeyMetadata?> GetActiveKeyMetadataAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Unlike the getters, this ignores configuration and always describes the database set
            // named by "Stripe:ActiveKeyName", or "Stripe" by default. IsNullOrWhiteSpace also
            // rejects a whitespace-only name.
            var activeKeyName = await GetActiveKeyNameAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(activeKeyName))
            {
                return null;
            }

            var secretKeySetting = await _context.SystemSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == $"{activeKeyName}:SecretKey", cancellationToken);

            var publishableKeySetting = await _context.SystemSettings
                .AsNoTracking()
                .FirstOrDefaultAsync(s => s.Key == $"{activeKeyName}:PublishableKey", cancellationToken);

            // Takes the latest audit for this name whatever its Status, so LastRotationDate and
            // LastRotatedBy may describe a failed attempt.
            var latestRotation = await _context.StripeKeyRotationAudits
                .AsNoTracking()
                .Where(a => a.ToKeyName == activeKeyName)
                .OrderByDescending(a => a.InitiatedAt)
                .FirstOrDefaultAsync(cancellationToken);

            // Only the last 8 characters of each key are exposed: a 40-character key yields its
            // 33rd through 40th characters, and a key of 8 or fewer characters is returned whole.
            string? decryptedSecret = null;
            if (!string.IsNullOrEmpty(secretKeySetting?.Value))
            {
                // Failures are contained per key. If Unprotect throws, this suffix stays null
                // while the other suffix and the audit fields are still returned.
                try
                {
                    decryptedSecret = secretKeySetting.IsEncrypted
                        ? _protector.Unprotect(secretKeySetting.Value)
                        : secretKeySetting.Value;
                    decryptedSecret = decryptedSecret.Length >= 8
                        ? decryptedSecret.Substring(decryptedSecret.Length - 8)
                        : decryptedSecret;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Unable to derive secret key suffix for {Key}", activeKeyName);
                }
            }

            // Same derivation as the secret-key suffix, applied to the publishable key row.
            string? decryptedPublishable = null;
            if (!string.IsNullOrEmpty(publishableKeySetting?.Value))
            {
                try
                {
                    decryptedPublishable = publishableKeySetting.IsEncrypted
                        ? _protector.Unprotect(publishableKeySetting.Value)
                        : publishableKeySetting.Value;
                    decryptedPublishable = decryptedPublishable.Length >= 8
                        ? decryptedPublishable.Substring(decryptedPublishable.Length - 8)
                        : decryptedPublishable;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Unable to derive publishable key suffix for {Key}", activeKeyName);
                }
            }

            // HasEncryptedSecret is false both when the secret row is missing and when it is
            // stored as plain text.
            return new StripeKeyMetadata
            {
                KeyName = activeKeyName,
                SecretKeySuffix = decryptedSecret,
                PublishableKeySuffix = decryptedPublishable,
                LastRotationDate = latestRotation?.InitiatedAt,
                LastRotatedBy = latestRotation?.InitiatedBy,
                HasEncryptedSecret = secretKeySetting?.IsEncrypted ?? false
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving Stripe key metadata");
            return null;
        }
    }

    /// <summary>
    /// Trigger configuration reload after key update
    /// </summary>
    public async Task<bool> TriggerConfigurationReloadAsync()
    {
        // A reload happens only when the injected IConfiguration is an IConfigurationRoot;
        // otherwise the method still logs success and returns true. Reload re-reads configuration
        // providers only, and the database keys are read fresh by the getters on each call anyway.
        try
        {
            // If using IConfigurationRoot, we can reload it
            if (_configuration is IConfigurationRoot configRoot)
            {
                _logger.LogInformation("Triggering configuration reload via IConfigurationRoot.Reload()");
                configRoot.Reload();
            }

            _logger.LogInformation("Configuration reload triggered successfully. Updated Stripe keys should be available immediately.");

            // Task.FromResult completes synchronously; the method does no asynchronous work.
            return await Task.FromResult(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error triggering configuration reload");
            return false;
        }
    }

    #region Private Methods

    /// <summary>
    /// Returns the stored "Stripe:ActiveKeyName" value, or "Stripe" when the row is absent or its
    /// value is null. The default set therefore resolves to "Stripe:SecretKey" and
    /// "Stripe:PublishableKey".
    /// </summary>
    private async Task<string?> GetActiveKeyNameAsync(CancellationToken cancellationToken)
    {
        var setting = await _context.SystemSettings
            .AsNoTracking()
            .FirstOrDefaultAsync(
                s => s.Key == "Stripe:ActiveKeyName",
                cancellationToken);

        return setting?.Value ?? "Stripe";
    }

    /// <summary>
    /// The query is tracked, with no AsNoTracking, so the edits to an existing row below are
    /// detected by SaveChangesAsync.
    /// </summary>
    private async Task SetActiveKeyNameAsync(string keyName, string updatedBy, CancellationToken cancellationToken)
    {
        var setting = await _context.SystemSettings
            .FirstOrDefaultAsync(
                s => s.Key == "Stripe:ActiveKeyName",
                cancellationToken);

        if (setting == null)
        {
            // On insert, LastModifiedDate is not set here, unlike the update branch, so it keeps
            // whatever the entity gives it.
            setting = new SystemSetting
            {
                Key = "Stripe:ActiveKeyName",
                Value = keyName,
                Category = "Stripe",
                Description = "Name of the currently active Stripe key set",
                IsEncrypted = false,
                LastModifiedBy = updatedBy
            };
            _context.SystemSettings.Add(setting);
        }
        else
        {
            setting.Value = keyName;
            setting.LastModifiedBy = updatedBy;
            setting.LastModifiedDate = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The value is protected before the lookup. An existing row with the same key is overwritten
    /// in place and flagged as encrypted so the getters unprotect it.
    /// </summary>
    private async Task StoreEncryptedKeyAsync(string key, string value, string category, string createdBy, CancellationToken cancellationToken)
    {
        var encryptedValue = _protector.Protect(value);

        var setting = await _context.SystemSettings
            .FirstOrDefaultAsync(s => s.Key == key, cancellationToken);

        if (setting == null)
        {
            setting = new SystemSetting
            {
                Key = key,
                Value = encryptedValue,
                Category = category,
                IsEncrypted = true,
                LastModifiedBy = createdBy
            };
            _context.SystemSettings.Add(setting);
        }
        else
        {
            setting.Value = encryptedValue;
            setting.IsEncrypted = true;
            setting.LastModifiedBy = createdBy;
            setting.LastModifiedDate = DateTime.UtcNow;
        }

        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Each call inserts and saves a new row. InitiatedAt and CompletedAt both take the current UTC
    /// time, so InitiatedAt is the time of writing rather than result.RotationTimestamp.
    /// RotationType is always "Manual".
    /// </summary>
    private async Task<StripeKeyRotationAudit> CreateAuditRecordAsync(
        string keyName,
        string rotatedBy,
        string? reason,
        bool success,
        string? errorMessage,
        CancellationToken cancellationToken)
    {
        var audit = new StripeKeyRotationAudit
        {
            ToKeyName = keyName,
            InitiatedBy = rotatedBy,
            Notes = reason,
            InitiatedAt = DateTime.UtcNow,
            Status = success ? "Completed" : "Failed",
            ErrorMessage = errorMessage,
            RotationType = "Manual",
            CompletedAt = DateTime.UtcNow
        };

        _context.StripeKeyRotationAudits.Add(audit);
        await _context.SaveChangesAsync(cancellationToken);

        return audit;
    }

    private async Task<StripeKeyValidationResult> ValidateKeysAsync(
        string secretKey,
        string publishableKey,
        CancellationToken cancellationToken)
    {
        var result = new StripeKeyValidationResult();

        // The secret key is assigned to the process-wide StripeConfiguration.ApiKey, which the
        // BalanceService call uses; the assignment remains in effect after this method returns.
        try
        {
            // Set the API key for this validation request
            StripeConfiguration.ApiKey = secretKey;

            // Test against Stripe API to validate secret key
            var balanceService = new BalanceService();
            // Only success or a thrown exception matters here; the balance itself is discarded,
            // and a rejected key surfaces as a StripeException.
            _ = await balanceService.GetAsync(cancellationToken: cancellationToken);

            result.SecretKeyValid = true;
            result.StripeAccountId = "validated";
            // The publishable key is never sent to Stripe; it is judged only by its "pk_" prefix.
            result.PublishableKeyValid = !string.IsNullOrEmpty(publishableKey) && publishableKey.StartsWith("pk_");

            // Both checks must pass. SecretKeyValid and PublishableKeyValid are read with .Value,
            // which relies on both having been assigned just above.
            result.IsValid = result.SecretKeyValid.Value && result.PublishableKeyValid.Value;

            _logger.LogInformation("Stripe keys validated successfully (balance check passed)");
        }
        catch (StripeException stripeEx)
        {
            // Any Stripe API error marks the secret key invalid. The general catch below leaves
            // SecretKeyValid and PublishableKeyValid at their defaults.
            result.IsValid = false;
            result.SecretKeyValid = false;
            result.ErrorMessage = $"Stripe API error: {stripeEx.Message}";
            _logger.LogError(stripeEx, "Stripe key validation failed");
        }
        catch (Exception ex)
        {
            result.IsValid = false;
            result.ErrorMessage = $"Validation error: {ex.Message}";
            _logger.LogError(ex, "Error validating Stripe keys");
        }

        return result;
    }

    #endregion
}
