/*
 * Scores user-posted text against an organization's moderation settings and turns confirmed
 * reports into ban decisions. AnalyzeContentAsync loads the organization's settings, then runs the
 * enabled profanity, spam and link checks, each of which may query the tenant database, and folds
 * their findings into one ContentModerationResult. EvaluateAutoBanAsync counts recent confirmed
 * reports and maps the counts and priorities onto a ban duration. It only returns a decision and
 * applies nothing. Every settings read goes through GetOrCreateSettingsAsync, which inserts
 * defaults on first use, so even a read can write a row. The public methods log exceptions and
 * return allow, no-ban or failure results rather than throwing.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Uses one TenantDbContext for all its queries and saves. The word and shortener sets are built
/// once per instance, in the constructor.
/// </summary>
public class AutoModerationService : IAutoModerationService
{
    private readonly TenantDbContext _dbContext;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AutoModerationService> _logger;
    /// <summary>
    /// Consulted only when UseAIDetection is on, the Azure:ContentSafety:Endpoint setting is
    /// non-empty, and the service itself reports IsEnabled.
    /// </summary>
    private readonly AzureContentSafetyService _contentSafety;
    /// <summary>
    /// Every time window is measured through UtcNow from this provider: the report window, the
    /// duplicate window, the one-minute velocity window and UpdatedAt. A fake clock can therefore
    /// drive all of them.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    // Basic profanity keywords (in production, use a comprehensive list or API)
    private readonly HashSet<string> _bannedWords;
    /// <summary>
    /// Consulted only in SmartFiltering mode when AllowUrlShorteners is false. Lookups compare the
    /// whole host, ignoring case.
    /// </summary>
    private readonly HashSet<string> _urlShorteners;

    public AutoModerationService(
        TenantDbContext dbContext,
        IConfiguration configuration,
        ILogger<AutoModerationService> logger,
        AzureContentSafetyService contentSafety,
        TimeProvider? timeProvider = null)
    {
        _dbContext = dbContext;
        _configuration = configuration;
        _logger = logger;
        _contentSafety = contentSafety;
        // A null provider falls back to the system clock, so callers that register no TimeProvider
        // still get real time.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _bannedWords = LoadBannedWords();
        _urlShorteners = LoadUrlShorteners();
    }

    /// <summary>
    /// Converted to a UTC DateTime so it can be compared with the DateTime CreatedAt columns inside
    /// the EF queries.
    /// </summary>
    private DateTime UtcNow => _timeProvider.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The three checks run in a fixed order and each one overwrites RecommendedAction. A spam or
    /// link hit therefore replaces a profanity Flag or Autoblock recommendation with Block.
    /// ViolationReasons only accumulates, so the reasons from every failed check survive.
    /// </summary>
    public async Task<ContentModerationResult> AnalyzeContentAsync(
        string content,
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Any exception lands in the catch below, including a failed settings insert, a database
        // error or an OperationCanceledException.
        try
        {
            var settings = await GetOrCreateSettingsAsync(organizationId, cancellationToken);
            // A check that is disabled leaves its fields at this object's defaults.
            var result = new ContentModerationResult();

            // 1. Profanity Analysis
            if (settings.ProfanityFilterEnabled)
            {
                var profanityResult = await AnalyzeProfanityAsync(content, settings, cancellationToken);
                result.ContainsProfanity = profanityResult.ContainsProfanity;
                // The score is copied even when ContainsProfanity is false, so an AI score below
                // the threshold is still reported.
                result.ToxicityScore = profanityResult.ToxicityScore;
                
                if (profanityResult.ContainsProfanity)
                {
                    result.ViolationReasons.Add("Contains profanity or offensive language");
                    // This is null when only the AI score flagged the text, because
                    // AnalyzeProfanityAsync builds masked text only after a keyword hit.
                    result.FilteredContent = profanityResult.FilteredContent;
                    
                    // Block and ReplaceWithAsterisks set IsAllowed to false here (the latter so the
                    // caller keeps the masked text). Flag, Autoblock and Filter leave it at the
                    // result's default and change only the recommendation.
                    switch (settings.ProfanityFilterMode)
                    {
                        case ProfanityFilterMode.Block:
                            result.IsAllowed = false;
                            result.RecommendedAction = ModerationActionRecommendation.Block;
                            break;
                        case ProfanityFilterMode.ReplaceWithAsterisks:
                            result.IsAllowed = false;
                            result.RecommendedAction = ModerationActionRecommendation.Filter;
                            break;
                        case ProfanityFilterMode.Flag:
                            result.RecommendedAction = ModerationActionRecommendation.RequireReview;
                            break;
                        case ProfanityFilterMode.Autoblock:
                            result.RecommendedAction = ModerationActionRecommendation.BanUser;
                            break;
                        case ProfanityFilterMode.Filter:
                            result.RecommendedAction = ModerationActionRecommendation.Allow;
                            break;
                    }
                }
            }

            // 2. Spam/Velocity Analysis
            if (settings.SpamDetectionEnabled)
            {
                var spamResult = await AnalyzeSpamAsync(content, userId, organizationId, settings, cancellationToken);
                result.ContainsSpam = spamResult.IsSpam;
                // SpamScore is capped at 100, but IsSpam was decided on the uncapped total.
                result.SpamScore = spamResult.Score;
                
                if (spamResult.IsSpam)
                {
                    result.ViolationReasons.AddRange(spamResult.Reasons);
                    result.IsAllowed = false;
                    result.RecommendedAction = ModerationActionRecommendation.Block;
                }
            }

            // 3. Link Analysis
            if (settings.LinkBlockingEnabled)
            {
                var linkResult = await AnalyzeLinksAsync(content, organizationId, settings, cancellationToken);
                result.ContainsMaliciousLinks = linkResult.HasBlockedUrls;
                // Replaced with the link check's own list, which is empty when nothing was
                // blocked.
                result.BlockedUrls = linkResult.BlockedUrls;

                if (linkResult.HasBlockedUrls)
                {
                    // Lists every blocked URL in the order it appears in the content, repeats
                    // included.
                    result.ViolationReasons.Add($"Contains blocked or malicious links: {string.Join(", ", linkResult.BlockedUrls)}");
                    result.IsAllowed = false;
                    result.RecommendedAction = ModerationActionRecommendation.Block;
                }
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error analyzing content for user {UserId} in org {OrgId}", userId, organizationId);
            // On error, default to allow (fail open)
            return new ContentModerationResult
            {
                IsAllowed = true,
                ViolationReasons = new List<string> { "Moderation system error - content allowed by default" }
            };
        }
    }

    /// <summary>
    /// Only reports whose status is Confirmed count, and only for this user in this organization;
    /// pending or dismissed reports never push toward a ban.
    /// </summary>
    public async Task<AutoBanDecision> EvaluateAutoBanAsync(
        Guid userId,
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await GetOrCreateSettingsAsync(organizationId, cancellationToken);
            
            if (!settings.AutoBanEnabled)
            {
                return new AutoBanDecision { ShouldBan = false, Reason = "Auto-ban disabled" };
            }

            // For example, ReportTimeWindowDays = 30 counts reports created in the last 30 days. A
            // value of 0 starts the window at the current instant, so almost nothing qualifies.
            var windowStart = UtcNow.AddDays(-settings.ReportTimeWindowDays);
            
            // Get valid confirmed reports
            var confirmedReports = await _dbContext.ContentReports
                .Where(r => r.ReportedUserId == userId &&
                           r.OrganizationId == organizationId &&
                           r.Status == ReportStatus.Confirmed &&
                           r.CreatedAt >= windowStart &&
                           r.DeletedAt == null)
                .ToListAsync(cancellationToken);

            var reportCount = confirmedReports.Count;
            // The priority counts run in memory over the loaded list, so all matching reports are
            // fetched rather than counted in SQL.
            var criticalCount = confirmedReports.Count(r => r.Priority == ModerationPriority.Critical);
            var highCount = confirmedReports.Count(r => r.Priority == ModerationPriority.High);

            // Decision logic
            if (criticalCount > 0)
            {
                // One critical report outranks every threshold and yields a permanent ban.
                // Threshold is reported as 1 to match that rule.
                return new AutoBanDecision
                {
                    ShouldBan = true,
                    Reason = $"Critical violation detected ({criticalCount} report(s))",
                    ReportCount = reportCount,
                    Threshold = 1,
                    Duration = BanDuration.Permanent
                };
            }

            // Checked before any AutoBanThreshold branch, so reaching PermanentBanThreshold always
            // gives Permanent, even if a milder branch would also match.
            if (reportCount >= settings.PermanentBanThreshold)
            {
                return new AutoBanDecision
                {
                    ShouldBan = true,
                    Reason = $"Exceeded permanent ban threshold ({reportCount}/{settings.PermanentBanThreshold} reports)",
                    ReportCount = reportCount,
                    Threshold = settings.PermanentBanThreshold,
                    Duration = BanDuration.Permanent
                };
            }

            // The branches run from harshest to mildest, and the first match wins. With
            // AutoBanThreshold = 3 and PermanentBanThreshold = 10, 10 reports give Permanent, 5 to
            // 9 give ThirtyDays, and 3 or 4 give TwentyFourHours. Three or more high-priority reports give
            // SevenDays only when the total is below 5.
            if (reportCount >= settings.AutoBanThreshold + 2) // High confidence
            {
                return new AutoBanDecision
                {
                    ShouldBan = true,
                    Reason = $"Excessive violations ({reportCount}/{settings.AutoBanThreshold} threshold)",
                    ReportCount = reportCount,
                    Threshold = settings.AutoBanThreshold,
                    Duration = BanDuration.ThirtyDays
                };
            }

            // The limit of 3 is fixed here and does not come from the settings. With no critical
            // reports and totals below the higher thresholds, three high-priority reports are
            // enough.
            if (highCount >= 3)
            {
                return new AutoBanDecision
                {
                    ShouldBan = true,
                    Reason = $"Multiple high-severity violations ({highCount} reports)",
                    ReportCount = reportCount,
                    Threshold = 3,
                    Duration = BanDuration.SevenDays
                };
            }

            if (reportCount >= settings.AutoBanThreshold)
            {
                return new AutoBanDecision
                {
                    ShouldBan = true,
                    Reason = $"Reached auto-ban threshold ({reportCount}/{settings.AutoBanThreshold} reports)",
                    ReportCount = reportCount,
                    Threshold = settings.AutoBanThreshold,
                    Duration = BanDuration.TwentyFourHours
                };
            }

            // Duration is not set, so it keeps AutoBanDecision's default.
            return new AutoBanDecision
            {
                ShouldBan = false,
                Reason = $"Below threshold ({reportCount}/{settings.AutoBanThreshold} reports)",
                ReportCount = reportCount,
                Threshold = settings.AutoBanThreshold
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error evaluating auto-ban for user {UserId}", userId);
            // On error, ReportCount and Threshold keep their defaults, and no ban is suggested.
            return new AutoBanDecision { ShouldBan = false, Reason = "Error evaluating ban - default to no ban" };
        }
    }

    /// <summary>
    /// The first call for an organization inserts and saves default settings. For Guid.Empty it
    /// returns defaults that are never stored.
    /// </summary>
    public async Task<Result<AutoModerationSettings>> GetSettingsAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var settings = await GetOrCreateSettingsAsync(organizationId, cancellationToken);
            return Result<AutoModerationSettings>.Success(settings);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting auto-moderation settings for org {OrgId}", organizationId);
            return Result<AutoModerationSettings>.Failure("Failed to retrieve settings");
        }
    }

    /// <summary>
    /// The upsert is keyed on OrganizationId among rows that are not soft-deleted. When a row
    /// exists, only the listed fields are copied onto it, so the incoming object's other values are
    /// ignored.
    /// </summary>
    public async Task<Result> UpdateSettingsAsync(
        AutoModerationSettings settings,
        CancellationToken cancellationToken = default)
    {
        // Checked before the try because the catch block reads settings.OrganizationId for its log
        // message.
        if (settings == null)
        {
            return Result.Failure("Settings cannot be null");
        }

        try
        {
            var existingSettings = await _dbContext.AutoModerationSettings
                .FirstOrDefaultAsync(s => s.OrganizationId == settings.OrganizationId && s.DeletedAt == null, cancellationToken);

            if (existingSettings == null)
            {
                // The incoming object is inserted as given; UpdatedAt is stamped only on the
                // update path.
                _dbContext.AutoModerationSettings.Add(settings);
            }
            else
            {
                // Update properties
                existingSettings.SpamDetectionEnabled = settings.SpamDetectionEnabled;
                existingSettings.ProfanityFilterEnabled = settings.ProfanityFilterEnabled;
                existingSettings.LinkBlockingEnabled = settings.LinkBlockingEnabled;
                existingSettings.AutoBanEnabled = settings.AutoBanEnabled;
                existingSettings.SpamScoreThreshold = settings.SpamScoreThreshold;
                existingSettings.DuplicateContentWindow = settings.DuplicateContentWindow;
                existingSettings.MaxPostsPerMinute = settings.MaxPostsPerMinute;
                existingSettings.MaxUrlsPerPost = settings.MaxUrlsPerPost;
                existingSettings.MinPostLength = settings.MinPostLength;
                existingSettings.ProfanityFilterMode = settings.ProfanityFilterMode;
                existingSettings.ToxicityThreshold = settings.ToxicityThreshold;
                existingSettings.UseAIDetection = settings.UseAIDetection;
                existingSettings.LinkBlockingMode = settings.LinkBlockingMode;
                existingSettings.AllowUrlShorteners = settings.AllowUrlShorteners;
                existingSettings.RequireManualReviewForNewDomains = settings.RequireManualReviewForNewDomains;
                existingSettings.AutoBanThreshold = settings.AutoBanThreshold;
                existingSettings.BanDurationDays = settings.BanDurationDays;
                existingSettings.PermanentBanThreshold = settings.PermanentBanThreshold;
                existingSettings.ReportTimeWindowDays = settings.ReportTimeWindowDays;
                // OrganizationId and DeletedAt are not copied, so an update can never move a row
                // to another organization or restore a deleted one.
                existingSettings.UpdatedAt = UtcNow;
            }

            // A single save persists either the new row or the changed properties.
            await _dbContext.SaveChangesAsync(cancellationToken);
            _logger.LogInformation("Updated auto-moderation settings for org {OrgId}", settings.OrganizationId);

            return Result.Success();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating auto-moderation settings for org {OrgId}", settings.OrganizationId);
            return Result.Failure("Failed to update settings");
        }
    }

    // --- Private Helpers ---

    private async Task<AutoModerationSettings> GetOrCreateSettingsAsync(Guid organizationId, CancellationToken cancellationToken)
    {
        // Guard: Empty organization ID - return defaults (panoptic/platform admin)
        if (organizationId == Guid.Empty)
        {
            _logger.LogDebug("GetOrCreateSettingsAsync called with empty organization ID, returning defaults");
            // Built fresh on every call, so a change to these defaults never persists for the
            // empty organization.
            return AutoModerationSettings.CreateDefault(organizationId);
        }

        // Soft-deleted rows are skipped, so an organization whose settings were deleted receives a
        // new default row.
        var settings = await _dbContext.AutoModerationSettings
            .FirstOrDefaultAsync(s => s.OrganizationId == organizationId && s.DeletedAt == null, cancellationToken);

        if (settings == null)
        {
            settings = AutoModerationSettings.CreateDefault(organizationId);
            _dbContext.AutoModerationSettings.Add(settings);
            // Saved at once, so the defaults exist even if the caller's later work fails.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }

        return settings;
    }

    /// <summary>
    /// Works in two stages. A keyword hit sets a fixed score of 0.75, and the AI score is then
    /// combined by taking the higher value. For example, a keyword hit with an AI score of 0.4
    /// keeps 0.75 and stays flagged. With no keyword hit, an AI score of 0.9 against a threshold of
    /// 0.8 gives a score of 0.9 and a flag, but no masked text.
    /// </summary>
    private async Task<ProfanityAnalysisResult> AnalyzeProfanityAsync(
        string content,
        AutoModerationSettings settings,
        CancellationToken cancellationToken)
    {
        var result = new ProfanityAnalysisResult();
        
        // 1. Keyword Filtering (Fast path)
        var contentLower = content.ToLowerInvariant();
        // The search stops at the first matching word; FilterProfanity later masks all of them.
        foreach (string banned in _bannedWords)
        {
            // The \b boundaries require a whole word, so a banned word inside a longer word does
            // not match.
            if (Regex.IsMatch(contentLower, $@"\b{Regex.Escape(banned)}\b", RegexOptions.IgnoreCase))
            {
                result.ContainsProfanity = true;
                break;
            }
        }

        if (result.ContainsProfanity)
        {
            result.FilteredContent = FilterProfanity(content);
            result.ToxicityScore = 0.75m;
        }

        // 2. AI Analysis (if enabled)
        if (settings.UseAIDetection && !string.IsNullOrEmpty(_configuration["Azure:ContentSafety:Endpoint"]))
        {
            try
            {
                // A failure here is caught below, which keeps the keyword result and score.
                var aiScore = await AnalyzeWithAIAsync(content, cancellationToken);
                result.ToxicityScore = Math.Max(result.ToxicityScore, aiScore);
                
                // The threshold is compared with the raw AI score, not with the combined maximum,
                // so the fixed keyword score of 0.75 cannot trip it.
                if (aiScore >= settings.ToxicityThreshold)
                {
                    result.ContainsProfanity = true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "AI toxicity analysis failed, falling back to keyword-only");
            }
        }

        return result;
    }

    /// <summary>
    /// Adds points for each heuristic, then compares the total with SpamScoreThreshold. For
    /// example, take MinPostLength 10, a 5-character post (+20), the same text stored twice in the
    /// window (+60), and MaxPostsPerMinute 5 with 7 recent posts (+30). The total is 110. Score
    /// becomes 100, and IsSpam is true for any threshold up to 110.
    /// </summary>
    private async Task<SpamAnalysisResult> AnalyzeSpamAsync(
        string content,
        Guid userId,
        Guid organizationId,
        AutoModerationSettings settings,
        CancellationToken cancellationToken)
    {
        var result = new SpamAnalysisResult();
        int score = 0;

        // 1. Content Length
        if (content.Length < settings.MinPostLength)
        {
            score += 20;
            result.Reasons.Add("Content too short");
        }

        // 2. Duplicate Posts
        var windowStart = UtcNow.AddMinutes(-settings.DuplicateContentWindow);
        // Loads the text of every stored post by this user in the window and compares them in
        // memory. Only posts already saved count.
        var duplicates = await _dbContext.Wires
            .Where(p => p.UserId == userId && 
                       p.OrganizationId == organizationId && 
                       p.CreatedAt >= windowStart &&
                       p.DeletedAt == null)
            .Select(p => p.Content)
            .ToListAsync(cancellationToken);

        // String equality here is exact and case-sensitive, so a change in letter case or spacing
        // escapes the duplicate count.
        var duplicateCount = duplicates.Count(p => p == content);
        if (duplicateCount > 0)
        {
            score += duplicateCount * 30;
            result.Reasons.Add($"Duplicate content ({duplicateCount} times in {settings.DuplicateContentWindow} minutes)");
        }

        // 3. Post Velocity (Posts per minute)
        var oneMinuteAgo = UtcNow.AddMinutes(-1);
        // Counts all stored posts from the last minute, whatever their content.
        var recentPosts = await _dbContext.Wires
            .CountAsync(p => p.UserId == userId && 
                           p.OrganizationId == organizationId && 
                           p.CreatedAt >= oneMinuteAgo &&
                           p.DeletedAt == null, cancellationToken);

        if (recentPosts > settings.MaxPostsPerMinute)
        {
            // Only the posts beyond the limit score. For example, 8 posts against a limit of 5 add
            // 45.
            score += (recentPosts - settings.MaxPostsPerMinute) * 15;
            result.Reasons.Add($"High posting velocity ({recentPosts} posts in last minute)");
        }

        // 4. URL Density/Count
        // Simple heuristic: more than N URLs in a post is spammy
        int urlCount = CountUrls(content);
        if (urlCount > settings.MaxUrlsPerPost)
        {
             // For example, MaxUrlsPerPost 2 with 5 URLs adds 60.
             score += (urlCount - settings.MaxUrlsPerPost) * 20;
             result.Reasons.Add($"Too many URLs ({urlCount} links)");
        }

        // 5. Spam Characteristics (Caps)
        if (IsAllCaps(content) && content.Length > 20)
        {
            // The length test counts every character, spaces and punctuation included, not just
            // letters.
            score += 10;
            result.Reasons.Add("All caps text (shouting)");
        }
        
        // 6. Repetitive Characters
        if (HasRepetitiveCharacters(content))
        {
            score += 15;
            result.Reasons.Add("Repetitive characters detected");
        }

        // IsSpam uses the uncapped total, so a threshold above 100 can still be reached even
        // though Score never exceeds 100.
        result.Score = Math.Min(score, 100);
        result.IsSpam = score >= settings.SpamScoreThreshold;

        return result;
    }

    /// <summary>
    /// Loads the organization's and the global domain lists, exempts whitelisted hosts, and then
    /// applies the configured mode to each remaining URL. A URL that cannot be parsed is always
    /// blocked.
    /// </summary>
    private async Task<LinkAnalysisResult> AnalyzeLinksAsync(
        string content,
        Guid organizationId,
        AutoModerationSettings settings,
        CancellationToken cancellationToken)
    {
        var result = new LinkAnalysisResult();
        var urls = ExtractUrls(content);

        // With no URLs there are no domain queries, and the result keeps HasBlockedUrls false.
        if (!urls.Any()) return result;

        // Load domain lists
        var blockedDomains = await _dbContext.Set<BlockedDomain>()
            .Where(d => (d.OrganizationId == organizationId || d.IsGlobal) && d.IsActive && d.DeletedAt == null)
            .Select(d => d.Domain.ToLower())
            .ToListAsync(cancellationToken);

        // Entries are lower-cased so they match the lower-cased host below. Ports and paths play
        // no part in the comparison.
        var whitelistedDomains = await _dbContext.Set<WhitelistedDomain>()
            .Where(d => (d.OrganizationId == organizationId || d.IsGlobal) && d.IsActive && d.DeletedAt == null)
            .Select(d => d.Domain.ToLower())
            .ToListAsync(cancellationToken);

        foreach (var url in urls)
        {
            try
            {
                var uri = new Uri(url);
                // Only the exact host is compared, so a subdomain matches a list only if it has
                // its own entry.
                var domain = uri.Host.ToLower();

                // 1. Check Whitelist (Always allowed)
                if (whitelistedDomains.Contains(domain)) continue;

                // 2. Check Modes
                switch (settings.LinkBlockingMode)
                {
                    // A URL that reaches this switch is already missing from the whitelist, so
                    // this mode blocks it.
                    case LinkBlockingMode.OffPlatform:
                        // Block links that don't match allowed domains (Feature: Prevent Off-Platform Sharing)
                        if (!whitelistedDomains.Contains(domain))
                        {
                            result.BlockedUrls.Add(url);
                        }
                        break;

                    case LinkBlockingMode.WhitelistOnly:
                        if (!whitelistedDomains.Contains(domain))
                        {
                            result.BlockedUrls.Add(url);
                        }
                        break;

                    // Hosts on neither list pass in this mode.
                    case LinkBlockingMode.BlacklistOnly:
                        if (blockedDomains.Contains(domain))
                        {
                            result.BlockedUrls.Add(url);
                        }
                        break;
                        
                    // A host is blocked if it is on the block list, if it has the shape of a
                    // dotted IPv4 address, or if it is a known shortener while shorteners are
                    // disallowed.
                    case LinkBlockingMode.SmartFiltering:
                        // Check blacklist
                        if (blockedDomains.Contains(domain))
                        {
                            result.BlockedUrls.Add(url);
                        }
                        // Check suspicious heuristics
                        else if (IsIpAddress(domain) || (IsUrlShortener(domain) && !settings.AllowUrlShorteners))
                        {
                            result.BlockedUrls.Add(url);
                        }
                        break;
                }
            }
            catch (UriFormatException)
            {
                // A string that the Uri constructor rejects is reported as blocked, together with
                // the valid blocked URLs.
                result.BlockedUrls.Add(url); // Malformed URL
            }
        }

        // Computed only here, after the loop, because the early return above leaves it false.
        result.HasBlockedUrls = result.BlockedUrls.Any();
        return result;
    }

    private string FilterProfanity(string content)
    {
        // Simple replacement of word characters
        foreach (var word in _bannedWords)
        {
            // Regex to match whole word case-insensitive
            var pattern = $@"\b{Regex.Escape(word)}\b";
            // Each match is replaced with as many asterisks as the banned word has characters, so
            // the text keeps its length.
            content = Regex.Replace(content, pattern, new string('*', word.Length), RegexOptions.IgnoreCase);
        }
        return content;
    }

    /// <summary>
    /// Returns 0 when the service is disabled or returns no score, so such a case can never cross
    /// ToxicityThreshold.
    /// </summary>
    private async Task<decimal> AnalyzeWithAIAsync(string content, CancellationToken cancellationToken)
    {
        if (!_contentSafety.IsEnabled) return 0m;
        return (await _contentSafety.AnalyzeTextAsync(content, cancellationToken)) ?? 0m;
    }

    private List<string> ExtractUrls(string content)
    {
        // Regex for basic URLs
        var pattern = @"https?://[^\s]+";
        // A match runs up to the next whitespace character, so trailing punctuation such as a
        // closing bracket or full stop becomes part of the URL string.
        return Regex.Matches(content, pattern).Select(m => m.Value).ToList();
    }

    private int CountUrls(string content)
    {
        // Uses the same pattern as the link check, so the spam URL count and the link check see
        // the same strings.
        return ExtractUrls(content).Count;
    }

    private bool IsAllCaps(string content)
    {
        // Ignore punctuation and check letters
        var letters = content.Where(char.IsLetter).ToList();
        // Text with no letters, such as "12345!!!", is never treated as shouting.
        if (!letters.Any()) return false;
        return letters.All(char.IsUpper);
    }

    /// <summary>
    /// The pattern needs one character followed by at least three copies of it. "aaaa" matches and
    /// "aaa" does not; runs of punctuation or spaces match too.
    /// </summary>
    private bool HasRepetitiveCharacters(string content)
    {
        // Detect 4+ consecutive same characters
        return Regex.IsMatch(content, @"(.)\1{3,}");
    }

    private bool IsIpAddress(string domain)
    {
        return Regex.IsMatch(domain, @"^\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}$");
    }

    private bool IsUrlShortener(string domain)
    {
        // The lookup needs the exact host; a host with an extra subdomain label does not match.
        return _urlShorteners.Contains(domain);
    }

    /// <summary>
    /// The set ignores case; the callers add word boundaries when they match these words.
    /// </summary>
    private HashSet<string> LoadBannedWords()
    {
        // This would normally load from a file or database
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            // Mild profanity examples
            "damn", "hell", "crap", "shit", "fuck", "ass", "bitch", "bastard", 
            "dick", "pussy", "cock", "piss", "bullshit"
        };
    }

    /// <summary>
    /// Entries are bare host names, compared against the lower-cased URI host in IsUrlShortener.
    /// </summary>
    private HashSet<string> LoadUrlShorteners()
    {
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "bit.ly", "tinyurl.com", "goo.gl", "ow.ly", "t.co", "buff.ly", "is.gd", "cli.gs",
            "yfrog.com", "migre.me", "ff.im", "tiny.cc", "url4.eu", "tr.im", "twit.ac"
        };
    }

    // Internal types
    private class ProfanityAnalysisResult
    {
        public bool ContainsProfanity { get; set; }
        /// <summary>
        /// 0 when nothing was found, 0.75 after a keyword hit, or a higher AI score.
        /// </summary>
        public decimal ToxicityScore { get; set; }
        public string? FilteredContent { get; set; }
    }

    private class SpamAnalysisResult
    {
        public bool IsSpam { get; set; }
        /// <summary>
        /// Capped at 100, while IsSpam was decided on the uncapped total.
        /// </summary>
        public int Score { get; set; }
        public List<string> Reasons { get; set; } = new();
    }

    private class LinkAnalysisResult
    {
        /// <summary>
        /// Set once at the end of AnalyzeLinksAsync from BlockedUrls, and left false when the
        /// content has no URLs.
        /// </summary>
        public bool HasBlockedUrls { get; set; }
        public List<string> BlockedUrls { get; set; } = new();
    }
}
