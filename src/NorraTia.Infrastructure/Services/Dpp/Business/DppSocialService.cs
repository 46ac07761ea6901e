/*
 * Manages social posts for an organization: it creates, edits, schedules, soft-deletes and
 * publishes them, and also cross-posts, builds calendar views and imports bulk schedules from CSV.
 * Each stored post is tied to platform records that point at a per-organization platform
 * connection. It can also have ordered asset links. Publishing loads a post with its platform and
 * asset records, then sends it to the matching connector. Each platform's outcome is written to
 * that platform's record, and the post's overall status is derived from those results. The CSV
 * path runs in two steps: ValidateBulkScheduleAsync turns rows into BulkPostDto items, and
 * BulkSchedulePostsAsync then creates one scheduled post per row and platform through
 * CreatePostAsync.
 */
using NorraTia.Application.DTOs.Dpp;
using System.Reflection;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Dpp;
using NorraTia.Domain.Entities.Dpp;
using NorraTia.Domain.Enums;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Services.Dpp.Business;

/// <summary>
/// Core social media business logic service.
/// Social Media Publishing and Scheduling
/// </summary>
public class DppSocialService : IDppSocialService
{
    /// <summary>
    /// All reads and writes go through this one context, and changes persist only at the explicit
    /// SaveChangesAsync calls, so entities loaded in one method share its tracking.
    /// </summary>
    private readonly TenantDbContext _dbContext;
    /// <summary>
    /// Supplies asset content to the publishers, either as a downloaded stream (YouTube, X,
    /// Pinterest) or as a time-limited public URL (TikTok).
    /// </summary>
    private readonly IDppAssetStorageService _assetStorage;
    /// <summary>
    /// One connector per external service; each publish call returns the identifier the service
    /// assigned, which is stored on the platform record.
    /// </summary>
    private readonly IMetaConnector _metaConnector;
    private readonly IGoogleConnector _googleConnector;
    private readonly IRedditConnector _redditConnector;
    private readonly ILinkedInConnector _linkedInConnector;
    private readonly IXConnector _xConnector;
    private readonly IPinterestConnector _pinterestConnector;
    private readonly ITikTokConnector _tikTokConnector;
    private readonly ILogger<DppSocialService> _logger;

    public DppSocialService(
        TenantDbContext dbContext,
        IDppAssetStorageService assetStorage,
        IMetaConnector metaConnector,
        IGoogleConnector googleConnector,
        IRedditConnector redditConnector,
        ILinkedInConnector linkedInConnector,
        IXConnector xConnector,
        IPinterestConnector pinterestConnector,
        ITikTokConnector tikTokConnector,
        ILogger<DppSocialService> logger)
    {
        _dbContext = dbContext;
        _assetStorage = assetStorage;
        _metaConnector = metaConnector;
        _googleConnector = googleConnector;
        _redditConnector = redditConnector;
        _linkedInConnector = linkedInConnector;
        _xConnector = xConnector;
        _pinterestConnector = pinterestConnector;
        _tikTokConnector = tikTokConnector;
        _logger = logger;
    }

    /// <summary>
    /// Builds a post for exactly one platform and saves it with its platform record and asset
    /// links; an organization's connection to that platform is reused when it exists, otherwise
    /// created.
    /// </summary>
    public async Task<DppSocialPost> CreatePostAsync(CreateSocialPostDto dto, CancellationToken ct = default)
    {
        // Get or create platform connection
        var platformConnection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c =>
                c.OrganizationId == dto.OrganizationId &&
                c.Platform == dto.Platform, ct);

        // A new connection is saved here in its own SaveChangesAsync call, before the post, so it
        // stays stored even if the later save of the post fails.
        if (platformConnection is null)
        {
            // The connection is created only from organization and platform;
            // PublishToPlatformAsync later rejects it until its status is Connected.
            platformConnection = DppPlatformConnection.Create(dto.OrganizationId, dto.Platform);
            _dbContext.Set<DppPlatformConnection>().Add(platformConnection);
            await _dbContext.SaveChangesAsync(ct);
        }

        // Create the post
        var title = dto.Title ?? dto.Content.Substring(0, Math.Min(100, dto.Content.Length));
        // Without a title, the first 100 characters of content are used: 250 characters of content
        // give a 100-character title, 40 characters give the whole content.
        var post = DppSocialPost.Create(
            dto.OrganizationId,
            title,
            dto.Content,
            dto.PostType);

        // Set optional metadata
        if (dto.Hashtags is not null || dto.LinkUrl is not null)
        {
            // SetMetadata is reached whenever hashtags or a link is given, so it also runs with
            // null hashtags when only LinkUrl is set.
            post.SetMetadata(hashtags: dto.Hashtags);
            if (dto.LinkUrl is not null)
                post.SetLink(dto.LinkUrl);
        }

        // Schedule if publish time provided
        if (dto.ScheduledAt.HasValue)
            post.Schedule(dto.ScheduledAt.Value);

        // Set recurrence if provided
        if (!string.IsNullOrWhiteSpace(dto.RecurrenceRule))
            post.SetRecurrence(dto.RecurrenceRule, dto.RecurrenceEndDate);

        // Create platform record
        var platformRecord = DppSocialPostPlatform.Create(
            post.Id,
            platformConnection.Id,
            dto.Platform);

        // The platform record, asset links and post are all added before the single
        // SaveChangesAsync below, so they are written together.
        _dbContext.Set<DppSocialPostPlatform>().Add(platformRecord);

        // Link assets if provided
        if (dto.AssetIds?.Count > 0)
        {
            for (int i = 0; i < dto.AssetIds.Count; i++)
            {
                // The loop index becomes the asset's position, so assets keep the order of
                // dto.AssetIds starting at 0.
                var assetLink = DppSocialPostAsset.Create(post.Id, dto.AssetIds[i], i);
                _dbContext.Set<DppSocialPostAsset>().Add(assetLink);
            }
        }

        _dbContext.Set<DppSocialPost>().Add(post);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Created social post {PostId} for {Platform}",
            post.Id,
            dto.Platform);

        return post;
    }

    /// <summary>
    /// Edits a post that is neither soft-deleted nor Published; content is always replaced, while
    /// hashtags and link change only when given, so null means leave as is.
    /// </summary>
    public async Task<DppSocialPost> UpdatePostAsync(
        Guid postId,
        UpdateSocialPostDto dto,
        CancellationToken ct = default)
    {
        var post = await _dbContext.Set<DppSocialPost>()
            .FirstOrDefaultAsync(p => p.Id == postId && p.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Post {postId} not found");

        if (post.Status == DppPostStatus.Published)
            throw new InvalidOperationException("Cannot update a published post");

        post.UpdateContent(content: dto.Content);

        if (dto.Hashtags is not null)
            post.SetMetadata(hashtags: dto.Hashtags);

        if (dto.LinkUrl is not null)
            post.SetLink(dto.LinkUrl);

        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Updated social post {PostId}", postId);

        return post;
    }

    /// <summary>
    /// Returns null for a missing or soft-deleted post; the Platforms and Assets includes are what
    /// PublishNowAsync and the per-platform publishers read from.
    /// </summary>
    public async Task<DppSocialPost> GetByIdAsync(Guid postId, CancellationToken ct = default)
    {
        return await _dbContext.Set<DppSocialPost>()
            .Include(p => p.Platforms)
            .Include(p => p.Assets)
            .FirstOrDefaultAsync(p => p.Id == postId && p.DeletedAt == null, ct);
    }

    /// <summary>
    /// Newest first by CreatedAt; platform and asset records are not loaded by this query.
    /// </summary>
    public async Task<List<DppSocialPost>> GetByOrganizationAsync(
        Guid organizationId,
        CancellationToken ct = default)
    {
        return await _dbContext.Set<DppSocialPost>()
            .Where(p => p.OrganizationId == organizationId && p.DeletedAt == null)
            .OrderByDescending(p => p.CreatedAt)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Only soft-deleted and missing posts are rejected here; any status rules are left to the
    /// entity's Schedule method.
    /// </summary>
    public async Task SchedulePostAsync(Guid postId, DateTime publishAt, CancellationToken ct = default)
    {
        var post = await _dbContext.Set<DppSocialPost>()
            .FirstOrDefaultAsync(p => p.Id == postId && p.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Post {postId} not found");

        post.Schedule(publishAt);
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Scheduled post {PostId} for {PublishAt}", postId, publishAt);
    }

    /// <summary>
    /// Sends a post to every attached platform in turn; a failure on one platform is recorded and
    /// does not stop the others.
    /// </summary>
    public async Task PublishNowAsync(Guid postId, CancellationToken ct = default)
    {
        var post = await GetByIdAsync(postId, ct)
            ?? throw new InvalidOperationException($"Post {postId} not found");

        if (post.Status == DppPostStatus.Published)
            throw new InvalidOperationException("Post is already published");

        // Copies the platform records to a list so the later All and Any checks read the same
        // records the loop updated.
        var platformRecords = post.Platforms.ToList();
        if (platformRecords.Count == 0)
            throw new InvalidOperationException("Post has no target platforms configured");

        // Publish to each platform - continue on partial failure
        foreach (var platformRecord in platformRecords)
        {
            try
            {
                // Any exception from dispatch or a connector lands in the catch below, and its
                // message becomes that platform record's failure reason.
                var externalId = await PublishToPlatformAsync(platformRecord, post, ct);
                platformRecord.MarkPublished(externalId);
                _logger.LogInformation(
                    "Published post {PostId} to {Platform} as {ExternalId}",
                    postId, platformRecord.Platform, externalId);
            }
            catch (Exception ex)
            {
                platformRecord.MarkFailed(ex.Message);
                _logger.LogError(ex,
                    "Failed to publish post {PostId} to {Platform}",
                    postId, platformRecord.Platform);
            }
        }

        // Update main post status based on platform results
        if (platformRecords.All(p => p.Status == DppPostStatus.Published))
        {
            // All platforms published successfully
            post.MarkPublished();
        }
        else if (platformRecords.Any(p => p.Status == DppPostStatus.Published))
        {
            // Partial success - some platforms succeeded
            // Mark as published with some failures recorded per-platform
            post.MarkPublished();
        }
        else
        {
            // All platforms failed
            post.MarkFailed();
        }

        // One save persists every platform record's result and the post's status together.
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation(
            "Completed publishing post {PostId}, status: {Status}",
            postId, post.Status);
    }

    /// <summary>
    /// Loads the post's connection, requires it to be Connected, and routes by platform; YouTube
    /// and YouTubeShorts share one publisher, Reddit and RedditMediaThread another, and any other
    /// platform throws.
    /// </summary>
    private async Task<string> PublishToPlatformAsync(
        DppSocialPostPlatform platformRecord,
        DppSocialPost post,
        CancellationToken ct)
    {
        var connection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c => c.Id == platformRecord.ConnectionId, ct)
            ?? throw new InvalidOperationException($"Connection {platformRecord.ConnectionId} not found");

        if (connection.Status != ConnectionStatus.Connected)
            throw new InvalidOperationException($"Platform {platformRecord.Platform} is not connected");

        return platformRecord.Platform switch
        {
            DppPlatform.Meta => await PublishToMetaAsync(connection.Id, post, ct),
            DppPlatform.YouTube or DppPlatform.YouTubeShorts =>
                await PublishToYouTubeAsync(connection.Id, post, ct),
            DppPlatform.Reddit or DppPlatform.RedditMediaThread =>
                await PublishToRedditAsync(connection.Id, post, ct),
            DppPlatform.LinkedIn =>
                await PublishToLinkedInAsync(connection.Id, post, ct),
            DppPlatform.X =>
                await PublishToXAsync(connection.Id, post, ct),
            DppPlatform.Pinterest =>
                await PublishToPinterestAsync(connection.Id, post, ct),
            DppPlatform.TikTok =>
                await PublishToTikTokAsync(connection.Id, post, ct),
            DppPlatform.NorraTiaPILine =>
                await PublishToNorraTiaAsync(post, ct),
            _ => throw new InvalidOperationException($"Publishing is not available for {platformRecord.Platform}")
        };
    }

    /// <summary>
    /// The connection's ExternalAccountId serves as the Meta page id; if it is null, publishing
    /// fails before any request is made.
    /// </summary>
    private async Task<string> PublishToMetaAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // Get the Page ID from the connection's ExternalAccountId
        var connection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c => c.Id == connectionId, ct)
            ?? throw new InvalidOperationException("Meta connection not found");

        var pageId = connection.ExternalAccountId
            ?? throw new InvalidOperationException("No Meta Page ID configured");

        var request = new MetaPostRequest
        {
            PageId = pageId,
            Message = post.Content,
            Link = post.LinkUrl
        };

        return await _metaConnector.PublishPostAsync(connectionId, request, ct);
    }

    /// <summary>
    /// Requires a Video post and uses its first asset as the video; the warning is logged and the
    /// throw then turns into a failed platform record.
    /// </summary>
    private async Task<string> PublishToYouTubeAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // YouTube requires video content - check if post has video asset
        if (post.PostType != DppPostType.Video)
        {
            _logger.LogWarning(
                "YouTube only supports video posts, skipping text post {PostId}",
                post.Id);
            throw new InvalidOperationException("YouTube only supports video posts");
        }

        var videoAsset = post.Assets.FirstOrDefault();
        if (videoAsset == null)
        {
            throw new InvalidOperationException("No video asset found for YouTube post");
        }

        // Download video from storage and upload to YouTube
        var videoStream = await _assetStorage.DownloadAsync(videoAsset.AssetId, ct);

        // Title falls back to the first 100 characters of content; the upload is always requested
        // as public.
        var request = new YouTubeVideoRequest
        {
            Title = post.Title ?? post.Content.Substring(0, Math.Min(100, post.Content.Length)),
            Description = post.Content,
            PrivacyStatus = "public", // Default to public
            CategoryId = "22" // People & Blogs
        };

        return await _googleConnector.UploadVideoAsync(connectionId, videoStream, request, ct);
    }

    /// <summary>
    /// The connection's ExternalAccountId is used as the subreddit; the title fallback here takes
    /// up to 300 characters instead of 100.
    /// </summary>
    private async Task<string> PublishToRedditAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // Get the subreddit from the connection's ExternalAccountId (configured by user)
        var connection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c => c.Id == connectionId, ct)
            ?? throw new InvalidOperationException("Reddit connection not found");

        var subreddit = connection.ExternalAccountId
            ?? throw new InvalidOperationException("No subreddit configured for Reddit connection");

        var request = new RedditPostRequest
        {
            Subreddit = subreddit,
            Title = post.Title ?? post.Content.Substring(0, Math.Min(300, post.Content.Length)),
            Text = post.Content,
            Url = post.LinkUrl
        };

        return await _redditConnector.SubmitPostAsync(connectionId, request, ct);
    }

    /// <summary>
    /// Needs no connection lookup; article fields are added only when a link exists, and
    /// ArticleTitle can then be null if the post has no title.
    /// </summary>
    private async Task<string> PublishToLinkedInAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        var request = new LinkedInPostRequest
        {
            Commentary = post.Content,
            Visibility = "PUBLIC"
        };

        if (!string.IsNullOrEmpty(post.LinkUrl))
        {
            request.ArticleUrl = post.LinkUrl;
            request.ArticleTitle = post.Title;
        }

        return await _linkedInConnector.CreatePostAsync(connectionId, request, ct);
    }

    /// <summary>
    /// Text over 280 characters is cut to 279 and followed by one ellipsis character, so 300
    /// characters become exactly 280; text of exactly 280 is sent unchanged.
    /// </summary>
    private async Task<string> PublishToXAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // Truncate for 280 char limit
        var text = post.Content;
        if (text.Length > 280)
        {
            text = text.Substring(0, 279) + "…";
        }

        var request = new XPostRequest { Text = text };

        // Upload media if post has assets
        if (post.Assets.Any())
        {
            var mediaIds = new List<string>();
            // At most the first four assets are uploaded, each declared as image/jpeg; if any
            // upload throws, no post is created on X.
            foreach (var asset in post.Assets.Take(4)) // X supports max 4 images
            {
                var stream = await _assetStorage.DownloadAsync(asset.AssetId, ct);
                var mediaId = await _xConnector.UploadMediaAsync(connectionId, stream, "image/jpeg", ct);
                mediaIds.Add(mediaId);
            }
            // Media ids follow the order in which post.Assets yields the assets.
            request.MediaIds = mediaIds;
        }

        return await _xConnector.CreatePostAsync(connectionId, request, ct);
    }

    /// <summary>
    /// The connection's ExternalAccountId is used as the board id; a description over 500
    /// characters is cut to exactly 500 with no ellipsis.
    /// </summary>
    private async Task<string> PublishToPinterestAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // Get board ID from connection's ExternalAccountId
        var connection = await _dbContext.Set<DppPlatformConnection>()
            .FirstOrDefaultAsync(c => c.Id == connectionId, ct)
            ?? throw new InvalidOperationException("Pinterest connection not found");

        var boardId = connection.ExternalAccountId
            ?? throw new InvalidOperationException("No Pinterest Board ID configured for this connection");

        var request = new PinterestPinRequest
        {
            BoardId = boardId,
            Title = post.Title ?? post.Content.Substring(0, Math.Min(100, post.Content.Length)),
            Description = post.Content.Length > 500 ? post.Content.Substring(0, 500) : post.Content,
            Link = post.LinkUrl
        };

        // Upload first asset as media if available
        if (post.Assets.Any())
        {
            // Only the first asset is uploaded, named from its asset id, and its returned id is
            // attached to the pin.
            var firstAsset = post.Assets.First();
            var stream = await _assetStorage.DownloadAsync(firstAsset.AssetId, ct);
            request.MediaSourceId = await _pinterestConnector.UploadMediaAsync(
                connectionId, stream, $"asset_{firstAsset.AssetId}", "image/jpeg", ct);
        }

        return await _pinterestConnector.CreatePinAsync(connectionId, request, ct);
    }

    /// <summary>
    /// Like YouTube this requires a Video post and its first asset, but it hands TikTok a public
    /// URL instead of a stream.
    /// </summary>
    private async Task<string> PublishToTikTokAsync(
        Guid connectionId,
        DppSocialPost post,
        CancellationToken ct)
    {
        // TikTok requires video content
        if (post.PostType != DppPostType.Video)
        {
            _logger.LogWarning("TikTok only supports video posts, skipping non-video post {PostId}", post.Id);
            throw new InvalidOperationException("TikTok only supports video posts. Upload a video asset to publish to TikTok.");
        }

        var videoAsset = post.Assets.FirstOrDefault()
            ?? throw new InvalidOperationException("No video asset found for TikTok post");

        // Get publicly accessible URL for video
        var videoUrl = await _assetStorage.GetPublicUrlAsync(
            videoAsset.AssetId,
            TimeSpan.FromHours(1), // 1-hour expiry for TikTok upload
            ct);

        var request = new TikTokVideoRequest
        {
            VideoUrl = videoUrl,
            Title = post.Title ?? post.Content.Substring(0, Math.Min(100, post.Content.Length)),
            Description = post.Content,
            PrivacyLevel = "PUBLIC_TO_EVERYONE"
        };

        return await _tikTokConnector.PublishVideoAsync(connectionId, request, ct);
    }

    /// <summary>
    /// Makes no external call: it only logs and returns "rsp_" followed by the post id, so this
    /// platform succeeds whenever the connection check passed.
    /// </summary>
    private Task<string> PublishToNorraTiaAsync(DppSocialPost post, CancellationToken ct)
    {
        // NorraTia Main Line is internal - log the post for tracking
        _logger.LogInformation(
            "Published to NorraTia Main Line: {PostId}",
            post.Id);
        return Task.FromResult($"rsp_{post.Id}");
    }

    /// <summary>
    /// Soft delete: setting DeletedAt hides the post from every query here, so a second delete of
    /// the same id throws not found.
    /// </summary>
    public async Task DeletePostAsync(Guid postId, CancellationToken ct = default)
    {
        var post = await _dbContext.Set<DppSocialPost>()
            .FirstOrDefaultAsync(p => p.Id == postId && p.DeletedAt == null, ct)
            ?? throw new InvalidOperationException($"Post {postId} not found");

        post.DeletedAt = DateTime.UtcNow;
        await _dbContext.SaveChangesAsync(ct);

        _logger.LogInformation("Deleted post {PostId}", postId);
    }

    /// <summary>
    /// Creates a separate post per platform, each saved by its own CreatePostAsync call, so posts
    /// for earlier platforms remain if a later one throws.
    /// </summary>
    public async Task<List<DppSocialPost>> CreateCrossPostAsync(CreateCrossPostDto dto, CancellationToken ct = default)
    {
        var posts = new List<DppSocialPost>();

        foreach (var platform in dto.Platforms)
        {
            // With AdaptForPlatform set, content is trimmed to each platform's limit by
            // AdaptContentForPlatform, for example 300 characters become 280 for X.
            var adaptedContent = dto.AdaptForPlatform
                ? AdaptContentForPlatform(dto.Content, platform)
                : dto.Content;

            // Only the fields set here reach each post; hashtags, link and recurrence are not
            // carried into the per-platform DTO.
            var singlePlatformDto = new CreateSocialPostDto
            {
                OrganizationId = dto.OrganizationId,
                Platform = platform,
                PostType = dto.PostType,
                Content = adaptedContent,
                Title = dto.Title,
                AssetIds = dto.AssetIds,
                ScheduledAt = dto.ScheduledAt
            };

            var post = await CreatePostAsync(singlePlatformDto, ct);
            posts.Add(post);
        }

        _logger.LogInformation(
            "Created {Count} cross-posts for organization {OrgId}",
            posts.Count, dto.OrganizationId);

        return posts;
    }

    /// <summary>
    /// Selects posts whose ScheduledAt lies within the range, both ends inclusive, ordered by that
    /// time.
    /// </summary>
    public async Task<List<ContentCalendarEntry>> GetCalendarAsync(
        Guid organizationId, DateRange range, CancellationToken ct = default)
    {
        var posts = await _dbContext.Set<DppSocialPost>()
            .Include(p => p.Platforms)
            .Where(p => p.OrganizationId == organizationId &&
                       p.DeletedAt == null &&
                       p.ScheduledAt >= range.Start &&
                       p.ScheduledAt <= range.End)
            .OrderBy(p => p.ScheduledAt)
            .ToListAsync(ct);

        return posts.Select(p => new ContentCalendarEntry
        {
            Id = p.Id,
            // Take the first platform record; default to NorraTiaPILine if none are attached.
            Platform = p.Platforms.FirstOrDefault()?.Platform ?? DppPlatform.NorraTiaPILine,
            PostType = p.PostType,
            ContentPreview = p.Content.Length > 100 ? p.Content.Substring(0, 100) + "..." : p.Content,
            ScheduledAt = p.ScheduledAt ?? p.CreatedAt,
            Status = p.Status,
            ThumbnailUrl = null
        }).ToList();
    }

    /// <summary>
    /// Same lookup, exceptions and logging as SchedulePostAsync.
    /// </summary>
    public async Task RescheduleAsync(Guid postId, DateTime newDateTime, CancellationToken ct = default)
    {
        await SchedulePostAsync(postId, newDateTime, ct);
    }

    /// <summary>
    /// Trims content to a per-platform limit, reserving three characters for "..."; platforms not
    /// listed, YouTubeShorts among them, get 2000.
    /// </summary>
    private static string AdaptContentForPlatform(string content, DppPlatform platform)
    {
        var maxLength = platform switch
        {
            DppPlatform.Meta => 2200,
            DppPlatform.YouTube => 5000,
            DppPlatform.Reddit or DppPlatform.RedditMediaThread => 40000,
            DppPlatform.LinkedIn => 3000,
            DppPlatform.X => 280,
            DppPlatform.Pinterest => 500,
            DppPlatform.TikTok => 2200,
            DppPlatform.NorraTiaPILine => 5000,
            _ => 2000
        };

        // For X, 300 characters give the first 277 plus "..." for 280 in all; content at or under
        // the limit is returned unchanged.
        if (content.Length > maxLength)
            return content.Substring(0, maxLength - 3) + "...";

        return content;
    }

    /// <summary>
    /// Reads the CSV line by line, so each record must fit on one physical line; column positions
    /// come from the header, matched without regard to case and in any order.
    /// </summary>
    public async Task<BulkScheduleValidationResult> ValidateBulkScheduleAsync(
        Stream csvStream,
        Guid organizationId,
        CancellationToken ct = default)
    {
        var result = new BulkScheduleValidationResult();
        using var reader = new StreamReader(csvStream);

        // Read header row
        var headerLine = await reader.ReadLineAsync(ct);
        // An empty or blank first line produces a single row-0 error and returns at once.
        if (string.IsNullOrWhiteSpace(headerLine))
        {
            result.Errors.Add(new BulkPostValidationError
            {
                RowNumber = 0,
                Field = "Header",
                Message = "CSV file is empty or missing header row"
            });
            return result;
        }

        var headers = ParseCsvLine(headerLine);
        var contentIndex = Array.FindIndex(headers, h => h.Equals("content", StringComparison.OrdinalIgnoreCase));
        var platformsIndex = Array.FindIndex(headers, h => h.Equals("platforms", StringComparison.OrdinalIgnoreCase));
        var scheduledAtIndex = Array.FindIndex(headers, h => h.Equals("scheduled_at", StringComparison.OrdinalIgnoreCase));
        var mediaUrlsIndex = Array.FindIndex(headers, h => h.Equals("media_urls", StringComparison.OrdinalIgnoreCase));
        var contentPillarIndex = Array.FindIndex(headers, h => h.Equals("content_pillar", StringComparison.OrdinalIgnoreCase));

        // content, platforms and scheduled_at are required; only the first missing column is
        // reported, as a row-0 error, before returning.
        if (contentIndex < 0)
        {
            result.Errors.Add(new BulkPostValidationError
            {
                RowNumber = 0,
                Field = "content",
                Message = "Missing required 'content' column"
            });
            return result;
        }

        if (platformsIndex < 0)
        {
            result.Errors.Add(new BulkPostValidationError
            {
                RowNumber = 0,
                Field = "platforms",
                Message = "Missing required 'platforms' column"
            });
            return result;
        }

        if (scheduledAtIndex < 0)
        {
            result.Errors.Add(new BulkPostValidationError
            {
                RowNumber = 0,
                Field = "scheduled_at",
                Message = "Missing required 'scheduled_at' column"
            });
            return result;
        }

        // Starts at 1 for the header and is raised before each data line, so the first data line
        // is row 2; blank lines are skipped but still counted.
        var rowNumber = 1;
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) is not null)
        {
            rowNumber++;

            if (string.IsNullOrWhiteSpace(line))
                continue;

            var values = ParseCsvLine(line);
            var post = new BulkPostDto { RowNumber = rowNumber };
            var isValid = true;

            // Parse content
            if (contentIndex < values.Length)
                post.Content = values[contentIndex];
            else
            {
                result.Errors.Add(new BulkPostValidationError
                {
                    RowNumber = rowNumber,
                    Field = "content",
                    Message = "Missing content"
                });
                isValid = false;
            }

            if (string.IsNullOrWhiteSpace(post.Content))
            {
                result.Errors.Add(new BulkPostValidationError
                {
                    RowNumber = rowNumber,
                    Field = "content",
                    Message = "Content cannot be empty"
                });
                isValid = false;
            }

            // Parse platforms (pipe-separated)
            if (platformsIndex < values.Length)
            {
                // Platforms are pipe-separated enum names matched without case; unknown names only
                // add warnings, and a row fails only when none of its names parse.
                foreach (var platformStr in values[platformsIndex].Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    if (Enum.TryParse<DppPlatform>(platformStr, true, out var platform))
                    {
                        post.Platforms.Add(platform);
                    }
                    else
                    {
                        result.Warnings.Add(new BulkPostValidationWarning
                        {
                            RowNumber = rowNumber,
                            Field = "platforms",
                            Message = $"Unknown platform '{platformStr}'"
                        });
                    }
                }
            }

            if (post.Platforms.Count == 0)
            {
                result.Errors.Add(new BulkPostValidationError
                {
                    RowNumber = rowNumber,
                    Field = "platforms",
                    Message = "At least one valid platform is required"
                });
                isValid = false;
            }

            // Parse scheduled_at
            if (scheduledAtIndex < values.Length && DateTime.TryParse(values[scheduledAtIndex], out var scheduledAt))
            {
                if (scheduledAt <= DateTime.UtcNow)
                {
                    result.Warnings.Add(new BulkPostValidationWarning
                    {
                        RowNumber = rowNumber,
                        Field = "scheduled_at",
                        Message = "Scheduled time is in the past"
                    });
                }
                post.ScheduledAt = scheduledAt;
            }
            else
            {
                result.Errors.Add(new BulkPostValidationError
                {
                    RowNumber = rowNumber,
                    Field = "scheduled_at",
                    Message = "Invalid or missing date/time format"
                });
                isValid = false;
            }

            // Parse optional media_urls (comma-separated)
            if (mediaUrlsIndex >= 0 && mediaUrlsIndex < values.Length && !string.IsNullOrWhiteSpace(values[mediaUrlsIndex]))
            {
                post.MediaUrls = values[mediaUrlsIndex].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }

            // Parse optional content_pillar
            if (contentPillarIndex >= 0 && contentPillarIndex < values.Length)
            {
                post.ContentPillar = values[contentPillarIndex];
            }

            // Every non-blank row is stored with its flag; rows with errors are filtered out
            // below, and their errors stay in result.Errors.
            result.ValidPosts.Add(new ValidatedBulkPost
            {
                RowNumber = rowNumber,
                Post = post,
                IsValid = isValid
            });
            // TotalRows counts non-blank data rows, valid or not.
            result.TotalRows++;
        }

        result.ValidPosts = result.ValidPosts.Where(p => p.IsValid).ToList();

        _logger.LogInformation(
            "Validated bulk schedule CSV: {Valid} valid, {Errors} errors, {Warnings} warnings",
            result.ValidPosts.Count, result.Errors.Count, result.Warnings.Count);

        return result;
    }

    /// <summary>
    /// For each row, one post per platform is created, with content trimmed by
    /// AdaptContentForPlatform and PostType left at its default.
    /// </summary>
    public async Task<BulkScheduleResult> BulkSchedulePostsAsync(
        List<BulkPostDto> posts,
        Guid organizationId,
        CancellationToken ct = default)
    {
        var result = new BulkScheduleResult { TotalRequested = posts.Count };

        foreach (var bulkPost in posts)
        {
            try
            {
                foreach (var platform in bulkPost.Platforms)
                {
                    var dto = new CreateSocialPostDto
                    {
                        OrganizationId = organizationId,
                        Platform = platform,
                        Content = AdaptContentForPlatform(bulkPost.Content, platform),
                        ScheduledAt = bulkPost.ScheduledAt,
                        Hashtags = bulkPost.Hashtags,
                        LinkUrl = bulkPost.LinkUrl
                    };

                    var createdPost = await CreatePostAsync(dto, ct);
                    result.CreatedPostIds.Add(createdPost.Id);
                }

                // Success and failure are counted per row; if a later platform throws, posts
                // already created for that row stay saved, their ids stay listed, and the row
                // counts as failed.
                result.SuccessCount++;
            }
            catch (Exception ex)
            {
                result.FailureCount++;
                result.Failures.Add(new BulkScheduleFailure
                {
                    RowNumber = bulkPost.RowNumber,
                    Reason = ex.Message
                });
                _logger.LogWarning(ex, "Failed to schedule bulk post row {Row}", bulkPost.RowNumber);
            }
        }

        _logger.LogInformation("Bulk scheduled {Success}/{Total} posts for organization {OrgId}",
            result.SuccessCount, result.TotalRequested, organizationId);

        return result;
    }

    /// <summary>
    /// Produces a sample CSV with the same column names the validator looks for, as UTF-8 bytes
    /// without a byte-order mark; the token is not used.
    /// </summary>
    public Task<byte[]> GenerateBulkScheduleTemplateAsync(CancellationToken ct = default)
    {
        // Rows end in CRLF, and the pipe-separated platforms column lets one row target several
        // platforms.
        var template = "content,platforms,scheduled_at,media_urls,content_pillar\r\n"
            + "\"Check out this vintage Lionel 2-8-4!\",meta|instagram,2025-01-15 09:00,https://example.com/img1.jpg,product\r\n"
            + "\"New arrivals this week!\",meta|twitter,2025-01-16 10:00,,announcement\r\n"
            + "\"Layout tip: Weathering techniques\",youtube|tiktok,2025-01-17 14:00,https://example.com/video.mp4,educational";

        return Task.FromResult(System.Text.Encoding.UTF8.GetBytes(template));
    }

    /// <summary>
    /// Splits one CSV line on commas outside quotes and trims each value; the quote characters
    /// themselves are dropped.
    /// </summary>
    private static string[] ParseCsvLine(string line)
    {
        var values = new List<string>();
        bool inQuotes = false;
        var current = new System.Text.StringBuilder();

        for (int i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (c == '"')
            {
                // Inside quotes a doubled quote yields one literal quote, so "say ""hi""",x gives
                // say "hi" and x.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    current.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote toggles quoted mode, so "a, b",c gives "a, b" and "c" rather
                    // than three values.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                values.Add(current.ToString().Trim());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        // The last value is always added, so a trailing comma gives an empty final value and an
        // empty line gives one empty value.
        values.Add(current.ToString().Trim());
        return values.ToArray();
    }
}
