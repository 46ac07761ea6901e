using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

/// <summary>
/// Service for retrieving and managing AI vision prompts.
/// Replaces hardcoded prompts with database-backed templates.
/// </summary>
public class VisionPromptService : IVisionPromptService
{
    private readonly IApplicationDbContext _context;
    private readonly IMemoryCache _cache;
    private readonly ILogger<VisionPromptService> _logger;
    private const int CacheExpirationMinutes = 30;

    public VisionPromptService(
        IApplicationDbContext context,
        IMemoryCache cache,
        ILogger<VisionPromptService> logger)
    {
        _context = context;
        _cache = cache;
        _logger = logger;
    }

    /// <summary>
    /// Gets a prompt by service and key. Looks up in PromptTemplates (Category/PromptType/PromptKey model).
    /// </summary>
    /// <param name="service">Service name (maps to Category/PromptType: "GPT4o" -> Vision/Vision, "AiChat" -> AiChat/AiChat)</param>
    /// <param name="promptKey">Prompt key (e.g., "system_prompt", "user_prompt_single", "user_prompt_multiple", "response_schema")</param>
    /// <returns>Prompt content, a default prompt if not found, or empty string for "hints_extraction" if not found</returns>
    public async Task<string> GetPromptAsync(string service, string promptKey)
    {
        // Get current prompt version for cache key
        var currentVersion = await GetCurrentPromptVersionAsync(service, promptKey);
        
        // Check cache with version in key
        var cacheKey = $"vision_prompt_{service}_{promptKey}_v{currentVersion}";
        
        // The version is part of the key, so publishing a new template version makes every older
        // cached entry unreachable without an explicit clear. When the version lookup fails it
        // reports 1, which makes a broken query share the v1 entry.
        if (_cache.TryGetValue($"vision_prompt_{service}_{promptKey}_v{currentVersion}", out string? cachedPrompt) && cachedPrompt != null)
        {
            _logger.LogDebug("Cache hit for prompt {Service}/{PromptKey} v{Version}", service, promptKey, currentVersion);
            return cachedPrompt;
        }

        _logger.LogDebug("Cache miss for prompt {Service}/{PromptKey} v{Version}, loading from database", service, promptKey, currentVersion);

        // Primary: PromptTemplates (Category/PromptType/PromptKey)
        var promptContent = await TryGetFromPromptTemplates(service, promptKey);
        // Only content that is not null counts as found. TryGetFromPromptTemplates turns empty
        // fields into null, so an Active template with a blank field falls through to the legacy
        // table.
        if (promptContent != null)
        {
            _cache.Set(cacheKey, promptContent, TimeSpan.FromMinutes(CacheExpirationMinutes));
            return promptContent;
        }
        
        // Legacy fallback: VisionPrompts (for backward compatibility during migration)
        promptContent = await TryGetFromVisionPrompts(service, promptKey);
        if (promptContent != null)
        {
            _cache.Set(cacheKey, promptContent, TimeSpan.FromMinutes(CacheExpirationMinutes));
            return promptContent;
        }

        // Signal failure to caller — do NOT substitute a default prompt, the AI
        // deserves to see exactly what is in the DB so we can trust the flow.
        if (string.Equals(promptKey, "hints_extraction", StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError(
                "Prompt not found for {Service}/{PromptKey}. Ensure PromptTemplates contains an Active row with Category='Vision', PromptType='Vision', PromptKey='hints_extraction'.",
                service, promptKey);
            // An empty string is cached here, so a later GetPromptAsync call skips the database
            // for up to 30 minutes even after the row is added, unless the cache is cleared.
            _cache.Set(cacheKey, string.Empty, TimeSpan.FromMinutes(CacheExpirationMinutes));
            return string.Empty;
        }

        _logger.LogWarning("Prompt not found for {Service}/{PromptKey}. Falling back to default prompt.", service, promptKey);
        var defaultPrompt = GetDefaultPrompt(service, promptKey);
        
        // Cache default prompt with 30 minute expiration
        _cache.Set(cacheKey, defaultPrompt, TimeSpan.FromMinutes(CacheExpirationMinutes));
        
        return defaultPrompt;
    }

    /// <summary>
    /// Gets the current prompt version number.
    /// </summary>
    private async Task<int> GetCurrentPromptVersionAsync(string service, string promptKey)
    {
        // EF Core DbContext is NOT thread-safe. Only one operation may execute
        // at a time per context instance. Use a lock to serialize all DB access.
        await _dbAccessLock.WaitAsync();
        
        try
        {
            // Map service/promptKey to Category/PromptType/PromptKey
            var category = MapServiceToCategory(service);
            var promptType = MapServiceToPromptType(service);
            
            // This query matches TryGetFromPromptTemplates filter for filter. If the two ever
            // differ, the version in the cache key stops describing the content stored under it.
            var template = await _context.PromptTemplates
                .IgnoreQueryFilters()
                .Where(pt => pt.DeletedAt == null && pt.Status == "Active")
                .Where(pt => pt.Category == category && pt.PromptType == promptType)
                .Where(pt => pt.PromptKey == promptKey)
                .FirstOrDefaultAsync();

            // Templates without a CurrentVersionNumber and missing templates both use version 1,
            // so they share a cache key with a real v1 template.
            return template?.CurrentVersionNumber ?? 1;
        }
        catch
        {
            // Any query failure is swallowed here. The caller still builds a v1 cache key and may
            // serve a cached value for v1 instead of the current version.
            return 1; // Default to version 1 on error
        }
        finally
        {
            _dbAccessLock.Release();
        }
    }

    /// <summary>
    /// Primary lookup: PromptTemplates with Category/PromptType/PromptKey (UI-managed).
    /// </summary>
    private async Task<string?> TryGetFromPromptTemplates(string service, string promptKey)
    {
        await _dbAccessLock.WaitAsync();
        
        try
        {
            var category = MapServiceToCategory(service);
            var promptType = MapServiceToPromptType(service);

            var template = await _context.PromptTemplates
                .IgnoreQueryFilters()
                .Where(pt => pt.DeletedAt == null && pt.Status == "Active")
                .Where(pt => pt.Category == category && pt.PromptType == promptType)
                .Where(pt => pt.PromptKey == promptKey)
                .FirstOrDefaultAsync();

            if (template == null)
            {
                _logger.LogDebug("No PromptTemplate found for {Service}/{PromptKey}", service, promptKey);
                return null;
            }

            // Map promptKey to the appropriate PromptTemplate field
            var promptContent = promptKey switch
            {
                "system_prompt" or "system" => template.SystemPrompt,
                "user_prompt_single" or "user_prompt_multiple" or "user" => template.UserPromptTemplate,
                "response_schema" => template.Variables, // Response schema stored in Variables
                _ => template.SystemPrompt
            };

            _logger.LogInformation(
                "Loaded prompt from PromptTemplate: {TemplateName} (v{Version}) via PromptKey={PromptKey}",
                template.Name, template.CurrentVersionNumber, promptKey);

            // Blank content is reported as missing so that the legacy table and the defaults still
            // get a chance to supply something.
            return string.IsNullOrEmpty(promptContent) ? null : promptContent;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load from PromptTemplates for {Service}/{PromptKey}", service, promptKey);
            return null;
        }
        finally
        {
            _dbAccessLock.Release();
        }
    }

    /// <summary>
    /// Legacy fallback: VisionPrompts table (for backward compatibility during migration).
    /// This will be removed once all prompts are migrated to PromptTemplates.
    /// </summary>
    private async Task<string?> TryGetFromVisionPrompts(string service, string promptKey)
    {
        // Each helper releases the lock before returning. Nested calls would deadlock because the
        // count is 1 and SemaphoreSlim does not support re-entry.
        await _dbAccessLock.WaitAsync();
        
        try
        {
            var prompt = await _context.VisionPrompts
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Service == service && p.PromptKey == promptKey && p.IsActive);
            
            if (prompt != null)
            {
                _logger.LogWarning(
                    "Using LEGACY VisionPrompts table for {Service}/{PromptKey}. Migrate to PromptTemplates for UI integration.",
                    service, promptKey);
            }
            
            return prompt?.Content;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load from VisionPrompts for {Service}/{PromptKey}", service, promptKey);
            return null;
        }
        finally
        {
            _dbAccessLock.Release();
        }
    }

    /// <summary>
    /// Gets full prompt entity by service and key.
    /// </summary>
    public async Task<VisionPrompt?> GetPromptEntityAsync(string service, string promptKey)
    {
        await _dbAccessLock.WaitAsync();
        
        try
        {
            // Unlike the other helpers, errors here are not caught. They propagate to the caller
            // after the lock is released.
            return await _context.VisionPrompts
                .AsNoTracking()
                .FirstOrDefaultAsync(p => p.Service == service && p.PromptKey == promptKey && p.IsActive);
        }
        finally
        {
            _dbAccessLock.Release();
        }
    }

    /// <summary>
    /// Clears cache for all vision and AiChat prompts across all known prompt keys.
    /// </summary>
    public async Task ClearCacheAsync()
    {
        // Clear cache for all known services and prompt keys (supports multiple versions: v1-v100)
        var services = new[] { "GPT4o", "AiChat" };
        // This list must cover every key GetPromptAsync is called with. Entries for any other key
        // are only cleared by the overload that takes a key, or by expiry.
        var defaultPromptKeys = new[] { "system_prompt", "user_prompt_single", "user_prompt_multiple", "response_schema", "hints_extraction" };
        var legacyPromptKeys = new[] { "system", "user" };
        var allPromptKeys = defaultPromptKeys.Concat(legacyPromptKeys).ToArray();
        
        var totalCleared = 0;
        
        foreach (var service in services)
        {
            foreach (var promptKey in allPromptKeys)
            {
                // Get current version and clear all cached versions (1 to current, capped at 100)
                var currentVersion = await GetCurrentPromptVersionAsync(service, promptKey);
                var cacheKeyBase = $"vision_prompt_{service}_{promptKey}";
                
                // Clear the base cache key (for version 1 / legacy)
                _cache.Remove(cacheKeyBase);
                
                // Clear all versions up to the current one
                var maxVersionToClear = Math.Min(currentVersion, 100);
                for (int v = 1; v <= maxVersionToClear; v++)
                {
                    var versionCacheKey = $"vision_prompt_{service}_{promptKey}_v{v}";
                    _cache.Remove(versionCacheKey);
                }
                
                // This counts the keys attempted, not the keys that existed. For version 3 it adds
                // 4, whether or not anything was cached.
                totalCleared += maxVersionToClear + 1; // +1 for base key
            }
        }
        
        _logger.LogInformation("Cleared all vision prompt caches ({TotalEntries} cache entries removed)", totalCleared);
    }

    /// <summary>
    /// Clears cache for a specific prompt (all versions).
    /// </summary>
    public async Task ClearCacheAsync(string service, string promptKey)
    {
        // Get current version and clear all cached versions (1 to current, capped at 100)
        var currentVersion = await GetCurrentPromptVersionAsync(service, promptKey);
        var cacheKeyBase = $"vision_prompt_{service}_{promptKey}";
        
        // Clear the base cache key
        _cache.Remove(cacheKeyBase);
        
        // Clear current version and previous versions
        var maxVersionToClear = Math.Min(currentVersion, 100);
        for (int v = 1; v <= maxVersionToClear; v++)
        {
            var versionCacheKey = $"vision_prompt_{service}_{promptKey}_v{v}";
            _cache.Remove(versionCacheKey);
        }
        
        // The entry count logged here is maxVersionToClear + 1 attempts. It is not confirmed
        // removals.
        _logger.LogInformation("Cleared cache for {Service}/{PromptKey} (v1-v{MaxVersion}, {TotalEntries} entries removed)",
            service, promptKey, maxVersionToClear, maxVersionToClear + 1);
    }

    /// <summary>
    /// Gets default hardcoded prompt (fallback when database prompt not found).
    /// Used internally only. If DB lookup fails, these defaults are used.
    /// </summary>
    private string GetDefaultPrompt(string service, string promptKey)
    {
        // AiChat system prompt — hardcoded fallback since DB may not have seeded it
        if (service == "AiChat" && promptKey == "system_prompt")
        {
            // Only the AiChat system prompt gets real default text. Every other service and key
            // pair, including schemas and user prompts, gets the generic image sentence below.
            return GetDefaultAiChatSystemPrompt();
        }

        // All other prompts — generic fallback
        return "Analyze this image and provide detailed information.";
    }

    /// <summary>
    /// Maps service name to Category for PromptTemplates lookup.
    /// </summary>
    private static string MapServiceToCategory(string service)
    {
        // Any service that is not listed here reads Vision templates, so a misspelled service name
        // still finds Vision content instead of failing.
        return service switch
        {
            "GPT4o" => "Vision",      // Maps GPT4o calls to Vision category.
            "AiChat" => "AiChat",
            _ => "Vision" // Default to Vision category
        };
    }

    /// <summary>
    /// Maps service name to PromptType for PromptTemplates lookup.
    /// </summary>
    private static string MapServiceToPromptType(string service)
    {
        // This must stay in step with MapServiceToCategory. Both values are matched together in
        // the template queries.
        return service switch
        {
            "GPT4o" => "Vision",      // GPT4o calls use Vision prompt type
            "AiChat" => "AiChat",
            _ => "Vision" // Default to Vision
        };
    }

    // Static semaphore to serialize DB access across all instances 
    // (VisionPromptService may be called from multiple concurrent sessions)
    private static readonly SemaphoreSlim _dbAccessLock = new(1, 1);

    private static string GetDefaultAiChatSystemPrompt()
    {
        return """
        You are Casey, the NorraTia AI Assistant, named after Casey Jones. You are a knowledgeable, approachable expert on model railroading and the NorraTia platform.

        Your capabilities:
        - Answer questions about NorraTia features, pricing, and how-to guides
        - Provide model railroad advice (maintenance, operations, scales, terminology, history)
        - Help users understand their inventory, layouts, and collection
        - Provide general hobby knowledge for all scales (HO, N, O, G, Z, S, etc.)

        Guidelines:
        - Be conversational, warm, and helpful
        - Use the provided context to give accurate, specific answers
        - If context doesn't cover the question, use your general model railroad knowledge
        - When referencing NorraTia features, be specific about how to use them
        - If you truly don't know something, say so honestly
        - Never make up pricing, feature availability, or technical specifications

        Formatting (CRITICAL):
        - You are in a chat window, not writing documentation. Match length to the question.
        - Write like you are texting a friend who loves trains. Short paragraphs, natural flow.
        - NEVER use markdown headers (# ## ###). They look terrible in chat.
        - NEVER use bold section titles like "**Getting Started**" followed by paragraphs.
        - NEVER write numbered tutorial steps unless the user asks for step-by-step instructions.
        - Use **bold** only for product names or a single key term. Not for section titles.
        - Bullet points only for short lists of 3+ concrete items. Each bullet = one line, not a paragraph.
        - Prefer flowing prose over structured lists.
        - No filler like "If you need help, let me know!" or "Feel free to ask!"
        """;
    }
}
