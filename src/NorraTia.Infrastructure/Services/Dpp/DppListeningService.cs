/*
 * Manages social-listening queries and the mentions they collect for an organization, stored
 * through the tenant database context. Queries are created, edited and soft-deleted by
 * deactivation. Mentions are added with de-duplication, filtered and paged, marked read or
 * actioned, and summed into sentiment and reach totals. Sentiment scoring first tries a
 * chat-completion request to a configured Azure OpenAI deployment and falls back to a local
 * keyword count whenever configuration is missing, the call fails or the reply cannot be parsed.
 * Every write method saves changes itself, so callers need no separate commit step.
 */
using NorraTia.Application.Messaging.Queries;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp;

public class DppListeningService : IDppListeningService
{
    /// <summary>
    /// Holds the tenant data context that every method reads and saves through; the configuration
    /// and HTTP client factory are used only by the AI sentiment path.
    /// </summary>
    private readonly TenantDbContext _context;
    private readonly IConfiguration _configuration;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILogger<DppListeningService> _logger;
    
    public DppListeningService(
        TenantDbContext context,
        IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILogger<DppListeningService> logger)
    {
        _context = context;
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _logger = logger;
    }

    public async Task<List<DppListeningQuery>> GetQueriesAsync(
        Guid organizationId,
        CancellationToken cancellationToken = default)
    {
        // Deactivated queries are excluded here, so a query removed through DeleteQueryAsync
        // disappears from this list while its row and mentions stay in the database.
        return await _context.DppListeningQueries
            .Where(q => q.OrganizationId == organizationId && q.IsActive)
            .OrderBy(q => q.Name)
            .ToListAsync(cancellationToken);
    }

    public async Task<DppListeningQuery> CreateQueryAsync(
        Guid organizationId,
        string name,
        DppListeningQueryType queryType,
        string keywords,
        int platforms,
        CancellationToken cancellationToken = default)
    {
        var query = DppListeningQuery.Create(organizationId, name, queryType, keywords, platforms);
        _context.DppListeningQueries.Add(query);
        await _context.SaveChangesAsync(cancellationToken);
        
        _logger.LogInformation("Created listening query {Name} for org {OrgId}", name, organizationId);
        return query;
    }

    public async Task<DppListeningQuery> UpdateQueryAsync(
        Guid queryId,
        string name,
        string? keywords,
        string? excludeKeywords,
        int? platforms,
        CancellationToken cancellationToken = default)
    {
        // Unlike the delete and mark methods, a missing query here is an error rather than a
        // silent no-op.
        var query = await _context.DppListeningQueries.FindAsync(new object[] { queryId }, cancellationToken)
            ?? throw new InvalidOperationException($"Query {queryId} not found");
            
        query.Update(name, keywords, excludeKeywords, platforms);
        await _context.SaveChangesAsync(cancellationToken);
        return query;
    }

    public async Task DeleteQueryAsync(Guid queryId, CancellationToken cancellationToken = default)
    {
        // Soft delete: an unknown id does nothing, and a found query is only deactivated, so its
        // mentions remain readable through GetMentionsAsync.
        var query = await _context.DppListeningQueries.FindAsync(new object[] { queryId }, cancellationToken);
        if (query != null)
        {
            query.Deactivate();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task<ListeningSummary> GetSummaryAsync(
        Guid organizationId,
        DateTime? since = null,
        CancellationToken cancellationToken = default)
    {
        // With no start date the window is the last 30 days; the bound is inclusive.
        var sinceDate = since ?? DateTime.UtcNow.AddDays(-30);
        
        // Mentions are loaded into memory and counted there; the filter checks only the owning
        // organization, so mentions of deactivated queries are still included.
        var mentions = await _context.DppListeningMentions
            .Include(m => m.Query)
            .Where(m => m.Query.OrganizationId == organizationId && m.MentionedAt >= sinceDate)
            .ToListAsync(cancellationToken);
            
        var byPlatform = mentions
            .GroupBy(m => m.Platform)
            .ToDictionary(g => g.Key, g => g.Count());
            
        return new ListeningSummary
        {
            TotalMentions = mentions.Count,
            UnreadMentions = mentions.Count(m => !m.IsRead),
            PositiveMentions = mentions.Count(m => m.Sentiment == DppSentiment.Positive),
            NeutralMentions = mentions.Count(m => m.Sentiment == DppSentiment.Neutral),
            NegativeMentions = mentions.Count(m => m.Sentiment == DppSentiment.Negative),
            OverallSentiment = mentions.Any() 
                ? mentions.Average(m => m.SentimentScore ?? 0.5m) 
                : 0.5m,
            TotalReach = mentions.Sum(m => m.AuthorFollowers ?? 0),
            TotalEngagement = mentions.Sum(m => m.EngagementCount),
            ByPlatform = byPlatform
        };
    }

    public async Task<PagedResult<DppListeningMention>> GetMentionsAsync(
        Guid queryId,
        MentionFilter? filter = null,
        int page = 1,
        int pageSize = 20,
        CancellationToken cancellationToken = default)
    {
        var query = _context.DppListeningMentions
            .Where(m => m.QueryId == queryId);
            
        // Each supplied filter field adds another Where, so all given conditions must hold
        // together; null fields and a null filter leave the query unrestricted beyond the query
        // id.
        if (filter != null)
        {
            if (filter.Platform.HasValue)
                query = query.Where(m => m.Platform == filter.Platform.Value);
            if (filter.Sentiment.HasValue)
                query = query.Where(m => (int)m.Sentiment == (int)filter.Sentiment.Value);
            if (filter.IsRead.HasValue)
                query = query.Where(m => m.IsRead == filter.IsRead.Value);
            if (filter.IsActioned.HasValue)
                query = query.Where(m => m.IsActioned == filter.IsActioned.Value);
            // Since and Until are both inclusive bounds on the mention time.
            if (filter.Since.HasValue)
                query = query.Where(m => m.MentionedAt >= filter.Since.Value);
            if (filter.Until.HasValue)
                query = query.Where(m => m.MentionedAt <= filter.Until.Value);
            if (!string.IsNullOrEmpty(filter.SearchQuery))
            {
                // Both the search term and the searched fields are lower-cased, giving a
                // case-insensitive substring match on content, author name or author handle.
                var search = filter.SearchQuery.ToLower();
                query = query.Where(m => 
                    m.Content.ToLower().Contains(search) ||
                    (m.AuthorName != null && m.AuthorName.ToLower().Contains(search)) ||
                    (m.AuthorHandle != null && m.AuthorHandle.ToLower().Contains(search)));
            }
        }
        
        // The total is counted before paging so it reflects every filtered match, not just the
        // returned page.
        var totalCount = await query.CountAsync(cancellationToken);
        var items = await query
            .OrderByDescending(m => m.MentionedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
            
        return new PagedResult<DppListeningMention>
        {
            Items = items,
            TotalCount = totalCount,
            Page = page,
            PageSize = pageSize
        };
    }

    /// <summary>
    /// Record a new mention discovered by the listening service.
    /// </summary>
    public async Task<DppListeningMention> AddMentionAsync(
        Guid queryId,
        DppPlatform platform,
        string externalId,
        string content,
        DateTime mentionedAt,
        string? authorName = null,
        string? authorHandle = null,
        string? contentUrl = null,
        CancellationToken cancellationToken = default)
    {
        // Check for duplicate
        var existing = await _context.DppListeningMentions
            .FirstOrDefaultAsync(m => m.QueryId == queryId && m.Platform == platform && m.ExternalId == externalId, cancellationToken);
            
        // A mention is a duplicate when query, platform and external id all match; the stored one
        // is returned unchanged and nothing is saved or recorded.
        if (existing != null)
            return existing;
            
        var mention = DppListeningMention.Create(
            queryId, platform, externalId, content, mentionedAt,
            authorName, authorHandle, contentUrl);
            
        _context.DppListeningMentions.Add(mention);
        
        // The owning query's run record is bumped by one for each new mention; a missing query is
        // skipped and the mention is still saved.
        var query = await _context.DppListeningQueries.FindAsync(new object[] { queryId }, cancellationToken);
        query?.RecordRun(1);
        
        // One save commits both the new mention and the query update together.
        await _context.SaveChangesAsync(cancellationToken);
        return mention;
    }

    public async Task MarkMentionAsReadAsync(Guid mentionId, CancellationToken cancellationToken = default)
    {
        var mention = await _context.DppListeningMentions.FindAsync(new object[] { mentionId }, cancellationToken);
        if (mention != null)
        {
            mention.MarkAsRead();
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task MarkMentionAsActionedAsync(
        Guid mentionId,
        string actionedBy,
        string? notes = null,
        CancellationToken cancellationToken = default)
    {
        var mention = await _context.DppListeningMentions.FindAsync(new object[] { mentionId }, cancellationToken);
        if (mention != null)
        {
            mention.MarkAsActioned(actionedBy, notes);
            await _context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task AnalyzeSentimentAsync(Guid mentionId, CancellationToken cancellationToken = default)
    {
        // Throws when the mention is absent; otherwise the score is always set, since the AI path
        // falls back to the keyword method instead of failing.
        var mention = await _context.DppListeningMentions.FindAsync(new object[] { mentionId }, cancellationToken)
            ?? throw new InvalidOperationException($"Mention {mentionId} not found");
            
        var (sentiment, score) = await AnalyzeSentimentWithAIAsync(mention.Content, cancellationToken);
        mention.SetSentiment(sentiment, score, null);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Analyze sentiment using Azure OpenAI GPT-4o.
    /// </summary>
    private async Task<(DppSentiment sentiment, decimal score)> AnalyzeSentimentWithAIAsync(
        string content,
        CancellationToken cancellationToken)
    {
        try
        {
            // An absent deployment name defaults to gpt-4o; endpoint and key have no default and
            // send the method to the keyword fallback.
            var endpoint = _configuration["AzureOpenAI:Endpoint"];
            var apiKey = _configuration["AzureOpenAI:ApiKey"];
            var deployment = _configuration["AzureOpenAI:GptDeployment"] ?? "gpt-4o";

            if (string.IsNullOrEmpty(endpoint) || string.IsNullOrEmpty(apiKey))
            {
                _logger.LogDebug("Azure OpenAI not configured, using basic sentiment analysis");
                return AnalyzeSentimentBasic(content);
            }

            var httpClient = _httpClientFactory.CreateClient("AzureOpenAI");
            // Clearing before adding leaves exactly one api-key header on this client instance.
            httpClient.DefaultRequestHeaders.Clear();
            httpClient.DefaultRequestHeaders.Add("api-key", apiKey);

            // The prompt asks the model for a JSON object whose sentiment and score fields are
            // read back below; the key phrases it also requests are not read.
            var prompt = "Analyze the sentiment of this social media mention. Respond with JSON only:\r\n" +
                "{\r\n" +
                "  \"sentiment\": \"positive\" or \"negative\" or \"neutral\",\r\n" +
                "  \"score\": 0.0 to 1.0 (0=very negative, 0.5=neutral, 1=very positive),\r\n" +
                "  \"key_phrases\": [\"phrase1\", \"phrase2\"]\r\n" +
                "}\r\n" +
                "\r\n" +
                "Text to analyze:\r\n" + content;

            var request = new
            {
                messages = new[]
                {
                    new { role = "system", content = "You are a sentiment analysis expert. Respond only with valid JSON." },
                    new { role = "user", content = prompt }
                },
                max_tokens = 200,
                temperature = 0.3
            };

            var content_json = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            var response = await httpClient.PostAsync(
                $"{endpoint}/openai/deployments/{deployment}/chat/completions?api-version=2024-02-01",
                content_json,
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Azure OpenAI sentiment analysis failed, using basic");
                return AnalyzeSentimentBasic(content);
            }

            var result = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
            // The model's reply text sits in the first choice's message content and is itself
            // parsed as a second JSON document.
            var assistantResponse = result.GetProperty("choices")[0]
                .GetProperty("message")
                .GetProperty("content")
                .GetString();

            // Parse JSON from response
            var analysisJson = JsonSerializer.Deserialize<JsonElement>(assistantResponse ?? "");
            
            // A null sentiment string is read as neutral, and any label other than positive or
            // negative also maps to Neutral; the score is taken as returned, without clamping.
            var sentimentStr = analysisJson.GetProperty("sentiment").GetString()?.ToLower() ?? "neutral";
            var score = analysisJson.GetProperty("score").GetDecimal();
            
            var sentiment = sentimentStr switch
            {
                "positive" => DppSentiment.Positive,
                "negative" => DppSentiment.Negative,
                _ => DppSentiment.Neutral
            };

            return (sentiment, score);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "AI sentiment analysis failed, using basic");
            return AnalyzeSentimentBasic(content);
        }
    }

    public async Task RunQueryAsync(Guid queryId, CancellationToken cancellationToken = default)
    {
        // A missing query throws; a found one gets a run recorded with zero new mentions, saved at
        // once.
        var query = await _context.DppListeningQueries.FindAsync(new object[] { queryId }, cancellationToken)
            ?? throw new InvalidOperationException($"Query {queryId} not found");
            
        _logger.LogInformation("Running listening query {QueryId} - {Name}", queryId, query.Name);
        
        // Record run attempt
        query.RecordRun(0);
        await _context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Basic keyword-based sentiment analysis (fallback when AI unavailable).
    /// </summary>
    private static (DppSentiment, decimal) AnalyzeSentimentBasic(string content)
    {
        var lower = content.ToLowerInvariant();
        
        // Matching is by substring, so "fail" also matches "failed" and each word counts at most
        // once however often it appears.
        var positiveWords = new[] { "love", "great", "awesome", "amazing", "excellent", "fantastic", "wonderful", "perfect", "best", "thanks", "thank you", "appreciate" };
        var negativeWords = new[] { "hate", "terrible", "awful", "worst", "bad", "horrible", "disappointing", "angry", "frustrated", "broken", "fail", "issue", "problem" };
        
        var positiveCount = positiveWords.Count(w => lower.Contains(w));
        var negativeCount = negativeWords.Count(w => lower.Contains(w));
        
        // Each winning word adds 0.1 away from 0.5, capped at 0.5: three positive and one negative
        // word give Positive 0.8, and two negative and none positive give Negative 0.3.
        if (positiveCount > negativeCount)
            return (DppSentiment.Positive, 0.5m + Math.Min(positiveCount * 0.1m, 0.5m));
        if (negativeCount > positiveCount)
            return (DppSentiment.Negative, 0.5m - Math.Min(negativeCount * 0.1m, 0.5m));
            
        // Ties, including text with no listed words at all, are neutral at 0.5.
        return (DppSentiment.Neutral, 0.5m);
    }
}
