/*
 * Declares the social wire feed, where each call returns a Result. Wires are sent with or without
 * media, edited, deleted, given signals, answered with platform talk, routed, and bookmarked.
 * Users connect to one another, create, join and leave lines, and search for users and lines. Most
 * calls take organizationId alongside the user or wire id. List calls page with skip and take,
 * which default to 0 and 20.
 */
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Social;
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Services;

public interface IWireService
{
    /// <summary>
    /// Feeds come in three scopes: the main line for a user, one user's wires, and one line's
    /// wires.
    /// </summary>
    Task<Result<List<WireDto>>> GetMainLineAsync(Guid userId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default);

    Task<Result<WireDetailDto>> GetWireAsync(Guid wireId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<List<WireDto>>> GetUserWiresAsync(Guid userId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default);

    Task<Result<List<WireDto>>> GetLineWiresAsync(Guid lineId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default);

    /// <summary>
    /// wireType defaults to the enum's default value.
    /// </summary>
    Task<Result<WireDto>> SendWireAsync(Guid userId, Guid organizationId, string content, WireType wireType = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Media arrive as WireMediaUpload items, while the plain send takes none.
    /// </summary>
    Task<Result<WireDto>> SendWireWithMediaAsync(Guid userId, Guid organizationId, string content, IEnumerable<WireMediaUpload> mediaFiles, WireType wireType = default, CancellationToken cancellationToken = default);

    /// <summary>
    /// Edits take userId together with wireId, so the acting user is passed explicitly.
    /// </summary>
    Task<Result<WireDto>> UpdateWireAsync(Guid wireId, Guid userId, Guid organizationId, string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// newMediaFiles adds uploads and photoIdsToRemove names existing photos to drop; both are
    /// optional.
    /// </summary>
    Task<Result<WireDto>> UpdateWireWithMediaAsync(Guid wireId, Guid userId, Guid organizationId, string content, IEnumerable<WireMediaUpload>? newMediaFiles = null, IEnumerable<Guid>? photoIdsToRemove = null, CancellationToken cancellationToken = default);

    Task<Result> DeleteWireAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// reactionType defaults to its enum default, and RemoveSignalAsync takes no reaction type.
    /// </summary>
    Task<Result> GiveSignalAsync(Guid wireId, Guid userId, Guid organizationId, ReactionType reactionType = default, CancellationToken cancellationToken = default);

    Task<Result> RemoveSignalAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// parentId is optional.
    /// </summary>
    Task<Result<PlatformTalkDto>> PostPlatformTalkAsync(Guid wireId, Guid userId, Guid organizationId, string content, Guid? parentId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// routeToLineId and comment are both optional, and the result is a RouteDto.
    /// </summary>
    Task<Result<RouteDto>> RouteWireAsync(Guid wireId, Guid userId, Guid organizationId, Guid? routeToLineId = null, string? comment = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Connections are directed from follower to followed, and the outbound and inbound lists read
    /// each side.
    /// </summary>
    Task<Result> CreateConnectionAsync(Guid followerUserId, Guid followedUserId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result> RemoveConnectionAsync(Guid followerUserId, Guid followedUserId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<List<ConnectionDto>>> GetUserConnectionsOutboundAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<List<ConnectionDto>>> GetUserConnectionsInboundAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// description is optional, and lineType is a string defaulting to General.
    /// </summary>
    Task<Result<LineDto>> CreateLineAsync(Guid createdByUserId, Guid organizationId, string name, string? description = null, string lineType = "General", CancellationToken cancellationToken = default);

    Task<Result> JoinLineAsync(Guid lineId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result> LeaveLineAsync(Guid lineId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<List<LineDto>>> GetUserLinesAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the only call here that is not scoped by organization id.
    /// </summary>
    Task<Result<TelegraphOperatorProgressDto>> GetOperatorProgressAsync(Guid userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// The note is optional, and HasBookmarkedWireAsync reports whether a bookmark exists.
    /// </summary>
    Task<Result<BookmarkDto>> BookmarkWireAsync(Guid wireId, Guid userId, Guid organizationId, string? note = null, CancellationToken cancellationToken = default);

    Task<Result> UnbookmarkWireAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    Task<Result<List<BookmarkDto>>> GetBookmarkedWiresAsync(Guid userId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default);

    Task<Result<bool>> HasBookmarkedWireAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default);

    /// <summary>
    /// excludeUserId optionally leaves one user out of the results.
    /// </summary>
    Task<Result<List<UserProfileDto>>> SearchUsersAsync(Guid organizationId, string searchQuery, Guid? excludeUserId = null, int skip = 0, int take = 20, CancellationToken cancellationToken = default);

    /// <summary>
    /// lineType is an optional filter, and excludeUserLines is paired with the optional userId.
    /// </summary>
    Task<Result<List<LineDto>>> SearchLinesAsync(Guid organizationId, string searchQuery, string? lineType = null, bool excludeUserLines = false, Guid? userId = null, int skip = 0, int take = 20, CancellationToken cancellationToken = default);
}
