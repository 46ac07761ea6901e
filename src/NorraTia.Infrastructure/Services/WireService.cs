/*
 * Exposes the social wire features (wires, signals, talk, routing, connections, lines, bookmarks
 * and search) behind one service interface. Most methods copy their arguments into a command or
 * query object, pass it to the matching handler field and turn the handler's outcome into a
 * Result, using a fixed fallback text when the handler gives no error message. The two media
 * methods first upload each file through the storage service and save one Photo row per successful
 * upload on the shared context, then pass the collected photo ids to the send or update handler.
 * Bookmark and search methods skip the handlers and query the context directly. Signals are the
 * one command sent through the dispatcher instead of a handler field.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Commands.Lines;
using NorraTia.Application.Commands.Social;
using NorraTia.Application.Common;
using NorraTia.Application.DTOs;
using NorraTia.Application.DTOs.Social;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Queries.Lines;
using NorraTia.Application.Queries.Social;
using NorraTia.Application.Services;
using NorraTia.Domain.Entities;
using NorraTia.Domain.Enums;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Holds only references set once in the constructor, so each call works from its own arguments;
/// the database context is the one piece of state shared between the media, bookmark and search
/// methods.
/// </summary>
public class WireService : IWireService
{
    /// <summary>
    /// Used directly by the media, bookmark and search methods. Changes tracked on it are written
    /// only when SaveChangesAsync runs, so the order of Add, property changes and saves inside a
    /// method decides what is stored if a later step throws.
    /// </summary>
    private readonly IApplicationDbContext _context;
    /// <summary>
    /// Used only by the two media methods, which upload into the folder
    /// wires/{organizationId}/{userId}.
    /// </summary>
    private readonly IStorageService _storageService;
    private readonly ILogger<WireService> _logger;
    /// <summary>
    /// Used only by GiveSignalAsync; every other command goes to its handler field.
    /// </summary>
    private readonly ICommandDispatcher _commandDispatcher;

    // Command Handlers
    private readonly SendWireCommandHandler _sendWireHandler;
    private readonly UpdateWireCommandHandler _updateWireHandler;
    private readonly DeleteWireCommandHandler _deleteWireHandler;
    private readonly RemoveSignalCommandHandler _removeSignalHandler;
    private readonly PostPlatformTalkCommandHandler _postPlatformTalkHandler;
    private readonly RouteWireCommandHandler _routeWireHandler;
    private readonly CreateConnectionCommandHandler _createConnectionHandler;
    private readonly RemoveConnectionCommandHandler _removeConnectionHandler;
    private readonly CreateLineCommandHandler _createLineHandler;
    private readonly JoinLineCommandHandler _joinLineHandler;
    private readonly LeaveLineCommandHandler _leaveLineHandler;

    // Query Handlers
    private readonly GetMainLineQueryHandler _getMainLineHandler;
    private readonly GetWireQueryHandler _getWireHandler;
    private readonly GetUserWiresQueryHandler _getUserWiresHandler;
    private readonly GetLineWiresQueryHandler _getLineWiresHandler;
    private readonly GetUserConnectionsQueryHandler _getUserConnectionsHandler;
    private readonly GetUserLinesQueryHandler _getUserLinesHandler;
    private readonly GetTelegraphOperatorProgressQueryHandler _getTelegraphOperatorProgressHandler;
    private readonly GetLineByIdQueryHandler _getLineByIdHandler;

    /// <summary>
    /// Stores each injected dependency in its field without checks; the parameter order must match
    /// what the container resolves, and the fields are never reassigned afterwards.
    /// </summary>
    public WireService(
        SendWireCommandHandler sendWireHandler,
        UpdateWireCommandHandler updateWireHandler,
        DeleteWireCommandHandler deleteWireHandler,
        RemoveSignalCommandHandler removeSignalHandler,
        PostPlatformTalkCommandHandler postPlatformTalkHandler,
        RouteWireCommandHandler routeWireHandler,
        CreateConnectionCommandHandler createConnectionHandler,
        RemoveConnectionCommandHandler removeConnectionHandler,
        CreateLineCommandHandler createLineHandler,
        JoinLineCommandHandler joinLineHandler,
        LeaveLineCommandHandler leaveLineHandler,
        GetMainLineQueryHandler getMainLineHandler,
        GetWireQueryHandler getWireHandler,
        GetUserWiresQueryHandler getUserWiresHandler,
        GetLineWiresQueryHandler getLineWiresHandler,
        GetUserConnectionsQueryHandler getUserConnectionsHandler,
        GetUserLinesQueryHandler getUserLinesHandler,
        GetTelegraphOperatorProgressQueryHandler getTelegraphOperatorProgressHandler,
        GetLineByIdQueryHandler getLineByIdHandler,
        IApplicationDbContext context,
        IStorageService storageService,
        ICommandDispatcher commandDispatcher,
        ILogger<WireService> logger)
    {
        _context = context;
        _storageService = storageService;
        _commandDispatcher = commandDispatcher;
        _logger = logger;
        _sendWireHandler = sendWireHandler;
        _updateWireHandler = updateWireHandler;
        _deleteWireHandler = deleteWireHandler;
        _removeSignalHandler = removeSignalHandler;
        _postPlatformTalkHandler = postPlatformTalkHandler;
        _routeWireHandler = routeWireHandler;
        _createConnectionHandler = createConnectionHandler;
        _removeConnectionHandler = removeConnectionHandler;
        _createLineHandler = createLineHandler;
        _joinLineHandler = joinLineHandler;
        _leaveLineHandler = leaveLineHandler;
        _getMainLineHandler = getMainLineHandler;
        _getWireHandler = getWireHandler;
        _getUserWiresHandler = getUserWiresHandler;
        _getLineWiresHandler = getLineWiresHandler;
        _getUserConnectionsHandler = getUserConnectionsHandler;
        _getUserLinesHandler = getUserLinesHandler;
        _getTelegraphOperatorProgressHandler = getTelegraphOperatorProgressHandler;
        _getLineByIdHandler = getLineByIdHandler;
    }

    // Query Operations
    public async Task<Result<List<WireDto>>> GetMainLineAsync(Guid userId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default)
    {
        // Skip and take go to the handler unchanged; the defaults 0 and 20 ask for the first
        // twenty items, and skip 40 with take 20 asks for the third page of twenty.
        var query = new GetMainLineQuery
        {
            UserId = userId,
            OrganizationId = organizationId,
            Skip = skip,
            Take = take
        };

        var result = await _getMainLineHandler.HandleAsync(query, cancellationToken);

        // Only Success is checked here, so the handler's Wires list is returned as given; the
        // single-wire methods below also require a non-null payload.
        return result.Success
            ? Result<List<WireDto>>.Ok(result.Wires)
            : Result<List<WireDto>>.Fail(result.ErrorMessage ?? "Failed to get main line");
    }

    public async Task<Result<WireDetailDto>> GetWireAsync(Guid wireId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var query = new GetWireQuery
        {
            WireId = wireId,
            OrganizationId = organizationId
        };

        var result = await _getWireHandler.HandleAsync(query, cancellationToken);

        // Both conditions must hold: a handler that reports success but returns no wire still
        // yields Fail, and since such a result usually carries no ErrorMessage the caller sees
        // "Failed to get wire".
        return result.Success && result.Wire != null
            ? Result<WireDetailDto>.Ok(result.Wire)
            : Result<WireDetailDto>.Fail(result.ErrorMessage ?? "Failed to get wire");
    }

    public async Task<Result<List<WireDto>>> GetUserWiresAsync(Guid userId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default)
    {
        var query = new GetUserWiresQuery
        {
            UserId = userId,
            OrganizationId = organizationId,
            Skip = skip,
            Take = take
        };

        // Same paging rules and success mapping as GetMainLineAsync, scoped to one user's wires.
        var result = await _getUserWiresHandler.HandleAsync(query, cancellationToken);

        return result.Success
            ? Result<List<WireDto>>.Ok(result.Wires)
            : Result<List<WireDto>>.Fail(result.ErrorMessage ?? "Failed to get user wires");
    }

    public async Task<Result<List<WireDto>>> GetLineWiresAsync(Guid lineId, Guid organizationId, int skip = 0, int take = 20, CancellationToken cancellationToken = default)
    {
        var query = new GetLineWiresQuery
        {
            LineId = lineId,
            OrganizationId = organizationId,
            Skip = skip,
            Take = take
        };

        // Same paging rules as the other list queries, scoped to one line's wires.
        var result = await _getLineWiresHandler.HandleAsync(query, cancellationToken);

        return result.Success
            ? Result<List<WireDto>>.Ok(result.Wires)
            : Result<List<WireDto>>.Fail(result.ErrorMessage ?? "Failed to get line wires");
    }

    // Command Operations
    public async Task<Result<WireDto>> SendWireAsync(Guid userId, Guid organizationId, string content, WireType wireType = WireType.Weather, CancellationToken cancellationToken = default)
    {
        // The enum is sent as its member name, so the default WireType.Weather reaches the handler
        // as the string "Weather".
        var command = new SendWireCommand
        {
            UserId = userId,
            OrganizationId = organizationId,
            Content = content,
            WireType = wireType.ToString()
        };

        var result = await _sendWireHandler.HandleAsync(command, cancellationToken);

        return result.Success && result.Wire != null
            ? Result<WireDto>.Ok(result.Wire)
            : Result<WireDto>.Fail(result.ErrorMessage ?? "Failed to send wire");
    }

    /// <summary>
    /// Uploads run first and one at a time; a file that fails to upload, returns no result or
    /// throws is logged and skipped, so the wire can be sent with fewer photos than files given, or
    /// none. Any exception outside the per-file block becomes a Fail result instead of propagating.
    /// </summary>
    public async Task<Result<WireDto>> SendWireWithMediaAsync(Guid userId, Guid organizationId, string content, IEnumerable<WireMediaUpload> mediaFiles, WireType wireType = WireType.Weather, CancellationToken cancellationToken = default)
    {
        try
        {
            // Upload media files first
            var photoIds = new List<Guid>();
            // Materialising the sequence once lets the logged count and the loop use the same
            // items, even if mediaFiles is a lazy query.
            var mediaList = mediaFiles.ToList();
            
            _logger.LogInformation("SendWireWithMediaAsync: Uploading {Count} media files for user {UserId}", mediaList.Count, userId);
            
            foreach (var media in mediaList)
            {
                // This inner try keeps one bad file from stopping the remaining uploads or the
                // send itself.
                try
                {
                    // Upload file to storage
                    var folder = $"wires/{organizationId}/{userId}";
                    // For organization A and user B every file goes to "wires/A/B"; the storage
                    // service receives the raw data, name and content type as given.
                    var uploadResult = await _storageService.UploadFileAsync(
                        media.Data,
                        media.FileName,
                        media.ContentType,
                        folder,
                        cancellationToken: cancellationToken);

                    // A failed upload adds no Photo row and no id, so later files still get
                    // consecutive display orders.
                    if (!uploadResult.IsSuccess)
                    {
                        _logger.LogWarning("Failed to upload file {FileName}: {Error}", media.FileName, uploadResult.Error);
                        continue;
                    }

                    var storageResult = uploadResult.Value;
                    // A success carrying no value is treated like a failure, because the URL and
                    // size below come from this result.
                    if (storageResult == null)
                    {
                        _logger.LogWarning("Upload returned success but null result for {FileName}", media.FileName);
                        continue;
                    }
                    
                    _logger.LogInformation("Uploaded file {FileName} to {Url}, thumbnail: {ThumbUrl}", 
                        media.FileName, storageResult.Url, storageResult.ThumbnailUrl);

                    // Create photo entity
                    // Use PhotoPosition 99 for voice notes, 90 for general (images/videos)
                    var photoPosition = media.MediaType == WireMediaType.VoiceNote 
                        ? PhotoPosition.Other  // VoiceNote - use 99
                        : PhotoPosition.General; // general - use 90
                    
                    // Display order is the number of photos created so far, so it counts only
                    // successful uploads: with three files where the second fails, the first gets
                    // 0 and the third gets 1.
                    var photo = Photo.Create(
                        organizationId: organizationId,
                        entityId: Guid.Empty, // No inspection for wire media
                        entityType: "Wire",
                        storageUrl: storageResult.Url,
                        fileName: media.FileName,
                        contentType: media.ContentType,
                        fileSize: storageResult.FileSize,
                        position: photoPosition,
                        uploadedById: userId,
                        displayOrder: photoIds.Count);

                    // Set thumbnail URL if available
                    if (!string.IsNullOrEmpty(storageResult.ThumbnailUrl))
                    {
                        photo.SetThumbnailUrl(storageResult.ThumbnailUrl);
                    }

                    // Each photo is saved on its own before the next upload, so photos saved
                    // earlier stay stored, along with their uploaded files, if a later file, the
                    // send handler or the outer block fails; nothing in this method removes them.
                    await _context.Photos.AddAsync(photo, cancellationToken);
                    await _context.SaveChangesAsync(cancellationToken);

                    // The id is read after the save and is the value handed to the send command
                    // below.
                    photoIds.Add(photo.Id);
                    _logger.LogInformation("Created photo entity {PhotoId} for wire media", photo.Id);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error uploading media file {FileName}", media.FileName);
                    // Continue with other files
                }
            }

            // Create wire with media IDs
            var command = new SendWireCommand
            {
                UserId = userId,
                OrganizationId = organizationId,
                Content = content,
                WireType = wireType.ToString(),
                PhotoIds = photoIds
            };

            // The command carries every photo id collected above; the list is empty when there
            // were no files or all uploads were skipped.
            var result = await _sendWireHandler.HandleAsync(command, cancellationToken);

            if (result.Success && result.Wire != null)
            {
                _logger.LogInformation("Wire {WireId} sent successfully with {PhotoCount} photos", result.Wire.Id, photoIds.Count);
            }

            // As in SendWireAsync, a success without a wire is still reported as a failure.
            return result.Success && result.Wire != null
                ? Result<WireDto>.Ok(result.Wire)
                : Result<WireDto>.Fail(result.ErrorMessage ?? "Failed to send wire");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in SendWireWithMediaAsync for user {UserId}", userId);
            // The exception's message is appended to the failure text, so the caller sees the
            // underlying error.
            return Result<WireDto>.Fail("Failed to send wire with media: " + ex.Message);
        }
    }

    /// <summary>
    /// Changes text only; the command's PhotoIds is left unset, so photo changes go through
    /// UpdateWireWithMediaAsync.
    /// </summary>
    public async Task<Result<WireDto>> UpdateWireAsync(Guid wireId, Guid userId, Guid organizationId, string content, CancellationToken cancellationToken = default)
    {
        var command = new UpdateWireCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            Content = content
        };

        var result = await _updateWireHandler.HandleAsync(command, cancellationToken);

        return result.Success && result.Wire != null
            ? Result<WireDto>.Ok(result.Wire)
            : Result<WireDto>.Fail(result.ErrorMessage ?? "Failed to update wire");
    }

    /// <summary>
    /// Runs in a fixed order: confirm the wire and its owner, soft-delete the requested photos,
    /// upload new files, then send the update command. An early return at the ownership step leaves
    /// photos and storage untouched, while a failure later on keeps the removals and uploads
    /// already saved.
    /// </summary>
    public async Task<Result<WireDto>> UpdateWireWithMediaAsync(Guid wireId, Guid userId, Guid organizationId, string content, IEnumerable<WireMediaUpload>? newMediaFiles = null, IEnumerable<Guid>? photoIdsToRemove = null, CancellationToken cancellationToken = default)
    {
        try
        {
            // Logging happens before any check, so a rejected call is still recorded.
            _logger.LogInformation("UpdateWireWithMediaAsync: Updating wire {WireId} for user {UserId}", wireId, userId);

            // Validate wire exists and belongs to user
            var wireResult = await GetWireAsync(wireId, organizationId, cancellationToken);
            // Reusing GetWireAsync applies that query's organization scope; any failure there,
            // whatever its reason, is reported as "Wire not found".
            if (!wireResult.IsSuccess || wireResult.Value == null)
            {
                return Result<WireDto>.Fail("Wire not found");
            }
            // Only the author may edit: the wire's UserId must equal the caller's id, otherwise
            // nothing is removed or uploaded.
            if (wireResult.Value.UserId != userId)
            {
                return Result<WireDto>.Fail("You can only edit your own wires");
            }
            
            // Collects ids of photos created in this call only; existing photos that remain are
            // not listed in the update command.
            var newPhotoIds = new List<Guid>();
            
            // Delete photos marked for removal
            if (photoIdsToRemove != null && photoIdsToRemove.Any())
            {
                // Each id is handled on its own; a lookup that throws is logged and the loop goes
                // on with the next id.
                foreach (var photoId in photoIdsToRemove)
                {
                    try
                    {
                        // FindAsync looks the photo up by primary key, and an unknown id simply
                        // yields null.
                        var photo = await _context.Photos.FindAsync(new object[] { photoId }, cancellationToken);
                        // An id is acted on only if the photo is tagged "Wire", belongs to this
                        // organization and was uploaded by this caller; ids that miss any
                        // condition are ignored without an error.
                        if (photo != null && photo.EntityType == "Wire"
                            && photo.OrganizationId == organizationId && photo.UploadedById == userId)
                        {
                            // Removal is a soft delete: the row stays, stamped with the UTC time
                            // and the caller's id as a string.
                            photo.DeletedAt = DateTime.UtcNow;
                            photo.DeletedBy = userId.ToString();
                            _logger.LogInformation("Marked photo {PhotoId} for deletion from wire {WireId}", photoId, wireId);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error removing photo {PhotoId} from wire {WireId}", photoId, wireId);
                    }
                }
                // One save writes all marks from the loop together; if it throws, the outer catch
                // returns Fail and no uploads or update follow.
                await _context.SaveChangesAsync(cancellationToken);
            }
            
            // Upload new media files
            if (newMediaFiles != null)
            {
                // Listed once so the logged count and the loop share the same items.
                var mediaList = newMediaFiles.ToList();
                _logger.LogInformation("UpdateWireWithMediaAsync: Uploading {Count} new media files", mediaList.Count);
                
                foreach (var media in mediaList)
                {
                    try
                    {
                        // Upload file to storage
                        var folder = $"wires/{organizationId}/{userId}";
                        // Same folder scheme as on send, so new and old files for one user share
                        // "wires/{organizationId}/{userId}".
                        var uploadResult = await _storageService.UploadFileAsync(
                            media.Data,
                            media.FileName,
                            media.ContentType,
                            folder,
                            cancellationToken: cancellationToken);

                        // Failed or empty uploads are skipped as on send, and only successful ones
                        // get a display order.
                        if (!uploadResult.IsSuccess)
                        {
                            _logger.LogWarning("Failed to upload file {FileName}: {Error}", media.FileName, uploadResult.Error);
                            continue;
                        }

                        var storageResult = uploadResult.Value;
                        if (storageResult == null)
                        {
                            _logger.LogWarning("Upload returned success but null result for {FileName}", media.FileName);
                            continue;
                        }

                        // Create photo entity
                        var photoPosition = media.MediaType == WireMediaType.VoiceNote 
                            ? PhotoPosition.Other
                            : PhotoPosition.General;
                        
                        // Unlike the send path, the photo records the wire's id as its entity.
                        // Display order counts from 0 over this call's uploads only, so two new
                        // files get 0 and 1 regardless of photos already on the wire.
                        var photo = Photo.Create(
                            organizationId: organizationId,
                            entityId: wireId, // Store wire ID for reference
                            entityType: "Wire",
                            storageUrl: storageResult.Url,
                            fileName: media.FileName,
                            contentType: media.ContentType,
                            fileSize: storageResult.FileSize,
                            position: photoPosition,
                            uploadedById: userId,
                            displayOrder: newPhotoIds.Count);

                        // Set thumbnail URL if available
                        if (!string.IsNullOrEmpty(storageResult.ThumbnailUrl))
                        {
                            photo.SetThumbnailUrl(storageResult.ThumbnailUrl);
                        }

                        // Saved per photo, as on send, so each new photo is stored before the next
                        // upload begins.
                        await _context.Photos.AddAsync(photo, cancellationToken);
                        await _context.SaveChangesAsync(cancellationToken);

                        newPhotoIds.Add(photo.Id);
                        _logger.LogInformation("Created photo entity {PhotoId} for wire {WireId}", photo.Id, wireId);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Error uploading media file {FileName}", media.FileName);
                        // Continue with other files
                    }
                }
            }

            // Update wire content
            var command = new UpdateWireCommand
            {
                WireId = wireId,
                UserId = userId,
                OrganizationId = organizationId,
                Content = content,
                PhotoIds = newPhotoIds
            };

            // The handler gets the new content plus only the new photo ids; removals were already
            // written directly through the context above.
            var result = await _updateWireHandler.HandleAsync(command, cancellationToken);

            if (result.Success && result.Wire != null)
            {
                // The removed count is the number of ids requested, not the number actually
                // marked: requesting three where one belongs to another user still logs three.
                _logger.LogInformation("Wire {WireId} updated successfully. Added {AddedPhotos} photos, removed {RemovedPhotos} photos", 
                    wireId, newPhotoIds.Count, photoIdsToRemove?.Count() ?? 0);
                return Result<WireDto>.Ok(result.Wire);
            }

            return Result<WireDto>.Fail(result.ErrorMessage ?? "Failed to update wire");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in UpdateWireWithMediaAsync for wire {WireId}", wireId);
            // The exception message is included in the returned failure text.
            return Result<WireDto>.Fail("Failed to update wire with media: " + ex.Message);
        }
    }

    /// <summary>
    /// A thin wrapper: rules on who may delete and how deletion is stored sit in the delete
    /// handler.
    /// </summary>
    public async Task<Result> DeleteWireAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var command = new DeleteWireCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId
        };

        var result = await _deleteWireHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to delete wire");
    }

    /// <summary>
    /// The reaction travels as its enum name, so the default ReactionType.Light becomes "Light",
    /// and the command is sent through the dispatcher, whose result is mapped like the handler
    /// results.
    /// </summary>
    public async Task<Result> GiveSignalAsync(Guid wireId, Guid userId, Guid organizationId, ReactionType reactionType = ReactionType.Light, CancellationToken cancellationToken = default)
    {
        var command = new GiveSignalCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            ReactionType = reactionType.ToString()
        };

        var result = await _commandDispatcher.DispatchAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to give signal");
    }

    public async Task<Result> RemoveSignalAsync(Guid wireId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The command names no reaction type, only the wire and the user.
        var command = new RemoveSignalCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId
        };

        var result = await _removeSignalHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to remove signal");
    }

    /// <summary>
    /// parentId is passed through unchanged and defaults to null; success also requires the handler
    /// to return the posted talk.
    /// </summary>
    public async Task<Result<PlatformTalkDto>> PostPlatformTalkAsync(Guid wireId, Guid userId, Guid organizationId, string content, Guid? parentId = null, CancellationToken cancellationToken = default)
    {
        var command = new PostPlatformTalkCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            Content = content,
            ParentId = parentId
        };

        var result = await _postPlatformTalkHandler.HandleAsync(command, cancellationToken);

        return result.Success && result.PlatformTalk != null
            ? Result<PlatformTalkDto>.Ok(result.PlatformTalk)
            : Result<PlatformTalkDto>.Fail(result.ErrorMessage ?? "Failed to post platform talk");
    }

    /// <summary>
    /// Both the target line and the comment are optional and passed as given; success also requires
    /// a returned route.
    /// </summary>
    public async Task<Result<RouteDto>> RouteWireAsync(Guid wireId, Guid userId, Guid organizationId, Guid? routeToLineId = null, string? comment = null, CancellationToken cancellationToken = default)
    {
        var command = new RouteWireCommand
        {
            WireId = wireId,
            UserId = userId,
            OrganizationId = organizationId,
            RouteToLineId = routeToLineId,
            Comment = comment
        };

        var result = await _routeWireHandler.HandleAsync(command, cancellationToken);

        return result.Success && result.Route != null
            ? Result<RouteDto>.Ok(result.Route)
            : Result<RouteDto>.Fail(result.ErrorMessage ?? "Failed to route wire");
    }

    // Connection Operations
    public async Task<Result> CreateConnectionAsync(Guid followerUserId, Guid followedUserId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Direction matters: the first user is stored as follower and the second as followed, so
        // swapping the arguments creates the reverse connection.
        var command = new CreateConnectionCommand
        {
            FollowerUserId = followerUserId,
            FollowedUserId = followedUserId,
            OrganizationId = organizationId
        };

        var result = await _createConnectionHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to create connection");
    }

    /// <summary>
    /// Takes the same follower and followed order as CreateConnectionAsync.
    /// </summary>
    public async Task<Result> RemoveConnectionAsync(Guid followerUserId, Guid followedUserId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var command = new RemoveConnectionCommand
        {
            FollowerUserId = followerUserId,
            FollowedUserId = followedUserId,
            OrganizationId = organizationId
        };

        var result = await _removeConnectionHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to remove connection");
    }

    public async Task<Result<List<ConnectionDto>>> GetUserConnectionsOutboundAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The outbound and inbound methods share one handler and query type and differ only in the
        // Direction value.
        var query = new GetUserConnectionsQuery
        {
            UserId = userId,
            OrganizationId = organizationId,
            Direction = ConnectionDirection.Outbound
        };

        var result = await _getUserConnectionsHandler.HandleAsync(query, cancellationToken);

        return result.Success
            ? Result<List<ConnectionDto>>.Ok(result.Connections)
            : Result<List<ConnectionDto>>.Fail(result.ErrorMessage ?? "Failed to get outbound connections");
    }

    public async Task<Result<List<ConnectionDto>>> GetUserConnectionsInboundAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Same query as the outbound variant, with Direction set to Inbound.
        var query = new GetUserConnectionsQuery
        {
            UserId = userId,
            OrganizationId = organizationId,
            Direction = ConnectionDirection.Inbound
        };

        var result = await _getUserConnectionsHandler.HandleAsync(query, cancellationToken);

        return result.Success
            ? Result<List<ConnectionDto>>.Ok(result.Connections)
            : Result<List<ConnectionDto>>.Fail(result.ErrorMessage ?? "Failed to get inbound connections");
    }

    // Line Operations
    public async Task<Result<LineDto>> CreateLineAsync(Guid createdByUserId, Guid organizationId, string name, string? description = null, string lineType = "General", CancellationToken cancellationToken = default)
    {
        // Creation and reading are two handler calls: the command returns only a line id, and the
        // full details are fetched afterwards.
        var command = new CreateLineCommand
        {
            UserId = createdByUserId,
            Name = name,
            Description = description,
            LineType = lineType
        };

        var result = await _createLineHandler.HandleAsync(command, cancellationToken);

        // An empty id counts as failure even when the handler reports success, because it cannot
        // be used for the lookup below.
        if (!result.Success || result.LineId == Guid.Empty)
        {
            return Result<LineDto>.Fail(result.ErrorMessage ?? "Failed to create line");
        }

        // Get the created line details
        var query = new GetLineByIdQuery
        {
            LineId = result.LineId,
            CurrentUserId = createdByUserId,
            IncludeModerators = false,
            IncludeRecentMembers = false
        };

        // Moderators and recent members are switched off, so only the core line details are
        // requested; CurrentUserId lets the result state the creator's membership.
        var lineDetail = await _getLineByIdHandler.HandleAsync(query, cancellationToken);
        // If the lookup returns nothing the call fails, although the line was already created and
        // stays in place.
        if (lineDetail == null)
        {
            return Result<LineDto>.Fail("Line created but failed to retrieve details");
        }

        // Map LineDetailDto to LineDto
        var lineDto = new LineDto
        {
            Id = lineDetail.Id,
            PublicId = lineDetail.PublicId,
            OrganizationId = organizationId,
            Name = lineDetail.Name,
            Description = lineDetail.Description,
            CoverImageUrl = lineDetail.CoverImageUrl,
            IconUrl = lineDetail.IconUrl,
            LineType = lineDetail.LineType,
            IsPublic = !lineDetail.IsPrivate,
            RequiresApproval = lineDetail.RequiresApproval,
            AllowWires = lineDetail.AllowWirePosts,
            AllowPlatformTalk = lineDetail.AllowDiscussions,
            CreatedByUserId = lineDetail.OwnerId,
            CreatedByUserName = lineDetail.OwnerName,
            MemberCount = lineDetail.MemberCount,
            WireCount = lineDetail.WireCount,
            IsMember = lineDetail.IsMember,
            MemberRole = lineDetail.MembershipRole,
            CreatedAt = lineDetail.CreatedAt
        };

        // The returned DTO renames several fields: IsPublic is the inverse of IsPrivate,
        // AllowWires comes from AllowWirePosts, AllowPlatformTalk from AllowDiscussions,
        // CreatedByUserId from OwnerId, and OrganizationId comes from the argument rather than the
        // lookup.
        return Result<LineDto>.Ok(lineDto);
    }

    public async Task<Result> JoinLineAsync(Guid lineId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // The command carries just the line and user ids.
        var command = new JoinLineCommand
        {
            LineId = lineId,
            UserId = userId
        };

        var result = await _joinLineHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to join line");
    }

    public async Task<Result> LeaveLineAsync(Guid lineId, Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        // Built from the line and user ids, like the join command.
        var command = new LeaveLineCommand
        {
            LineId = lineId,
            UserId = userId
        };

        var result = await _leaveLineHandler.HandleAsync(command, cancellationToken);

        return result.Success
            ? Result.Ok()
            : Result.Fail(result.ErrorMessage ?? "Failed to leave line");
    }

    public async Task<Result<List<LineDto>>> GetUserLinesAsync(Guid userId, Guid organizationId, CancellationToken cancellationToken = default)
    {
        var query = new GetUserLinesQuery
        {
            UserId = userId,
            OrganizationId = organizationId
        };

        // Success passes the handler's list through without a null check.
        var result = await _getUserLinesHandler.HandleAsync(query, cancellationToken);

        return result.Success
            ? Result<List<LineDto>>.Ok(result.Lines)
            : Result<List<LineDto>>.Fail(result.ErrorMessage ?? "Failed to get user lines");
    }

    /// <summary>
    /// The progress query is keyed by user alone.
    /// </summary>
    public async Task<Result<TelegraphOperatorProgressDto>> GetOperatorProgressAsync(Guid userId, CancellationToken cancellationToken = default)
    {
        var query = new GetTelegraphOperatorProgressQuery { UserId = userId };
        var result = await _getTelegraphOperatorProgressHandler.HandleAsync(query, cancellationToken);

        return result.Success && result.Progress != null
            ? Result<TelegraphOperatorProgressDto>.Ok(result.Progress)
            : Result<TelegraphOperatorProgressDto>.Fail(result.ErrorMessage ?? "Failed to get operator progress");
    }

    /// <summary>
    /// Repeatable: a second call for a wire the user already bookmarked returns the existing
    /// bookmark unchanged, so its stored note wins; bookmarking with note "a" and then "b" returns
    /// "a".
    /// </summary>
    public async Task<Result<BookmarkDto>> BookmarkWireAsync(
        Guid wireId, 
        Guid userId, 
        Guid organizationId, 
        string? note = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if wire exists
            var wire = await _context.Wires
                .FirstOrDefaultAsync(w => w.Id == wireId && w.OrganizationId == organizationId && w.DeletedAt == null, cancellationToken);
            
            // The wire must exist in this organization and must not be soft-deleted; otherwise no
            // bookmark is looked up or created.
            if (wire == null)
            {
                return Result<BookmarkDto>.Fail("Wire not found");
            }

            // Check if already bookmarked
            var existing = await _context.Bookmarks
                .FirstOrDefaultAsync(b => b.WireId == wireId && b.UserId == userId && b.OrganizationId == organizationId && b.DeletedAt == null, cancellationToken);
            
            // Only bookmarks that are not soft-deleted count, so a wire unbookmarked earlier gets
            // a new row instead of the old one back.
            if (existing != null)
            {
                // Already bookmarked, return existing
                return Result<BookmarkDto>.Ok(new BookmarkDto
                {
                    Id = existing.Id,
                    WireId = existing.WireId,
                    UserId = existing.UserId,
                    Note = existing.Note,
                    BookmarkedAt = existing.BookmarkedAt
                });
            }

            // Create new bookmark
            var bookmark = Bookmark.Create(
                wireId: wireId,
                userId: userId,
                organizationId: organizationId,
                note: note
            );

            // Add only tracks the new bookmark; the following save writes it, and the returned DTO
            // is filled from the entity made by Bookmark.Create.
            _context.Bookmarks.Add(bookmark);
            await _context.SaveChangesAsync(cancellationToken);

            return Result<BookmarkDto>.Ok(new BookmarkDto
            {
                Id = bookmark.Id,
                WireId = bookmark.WireId,
                UserId = bookmark.UserId,
                Note = bookmark.Note,
                BookmarkedAt = bookmark.BookmarkedAt
            });
        }
        catch (Exception ex)
        {
            // Any exception, including one from the save, comes back as a failure carrying its
            // message.
            return Result<BookmarkDto>.Fail($"Failed to bookmark wire: {ex.Message}");
        }
    }

    /// <summary>
    /// Repeatable as well: a missing or already removed bookmark counts as success.
    /// </summary>
    public async Task<Result> UnbookmarkWireAsync(
        Guid wireId, 
        Guid userId, 
        Guid organizationId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var bookmark = await _context.Bookmarks
                .FirstOrDefaultAsync(b => b.WireId == wireId && b.UserId == userId && b.OrganizationId == organizationId && b.DeletedAt == null, cancellationToken);
            
            // No active bookmark means nothing to undo, so the call reports success without
            // saving.
            if (bookmark == null)
            {
                // Already not bookmarked
                return Result.Ok();
            }

            // Soft delete the bookmark
            bookmark.SoftDelete(userId.ToString());
            // The soft delete keeps the row, and the DeletedAt filters in the other bookmark
            // methods then stop seeing it.
            await _context.SaveChangesAsync(cancellationToken);

            return Result.Ok();
        }
        catch (Exception ex)
        {
            return Result.Fail($"Failed to remove bookmark: {ex.Message}");
        }
    }

    /// <summary>
    /// Newest bookmarks come first, with paging applied after the sort, so skip 20 and take 20
    /// gives bookmarks 21 to 40 by date.
    /// </summary>
    public async Task<Result<List<BookmarkDto>>> GetBookmarkedWiresAsync(
        Guid userId, 
        Guid organizationId, 
        int skip = 0, 
        int take = 20, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var bookmarks = await _context.Bookmarks
                .Include(b => b.Wire)
                .Where(b => b.UserId == userId && b.OrganizationId == organizationId && b.DeletedAt == null)
                .OrderByDescending(b => b.BookmarkedAt)
                .Skip(skip)
                .Take(take)
                .ToListAsync(cancellationToken);

            // Mapping runs in memory after the query; a bookmark whose wire was not loaded gets a
            // null Wire, and the nested WireDto fills only the id, author, content, send time and
            // the three counters.
            var bookmarkDtos = bookmarks.Select(b => new BookmarkDto
            {
                Id = b.Id,
                WireId = b.WireId,
                UserId = b.UserId,
                Note = b.Note,
                BookmarkedAt = b.BookmarkedAt,
                Wire = b.Wire != null ? new WireDto
                {
                    Id = b.Wire.Id,
                    UserId = b.Wire.UserId,
                    Content = b.Wire.Content,
                    SentAt = b.Wire.SentAt,
                    SignalCount = b.Wire.SignalCount,
                    PlatformTalkCount = b.Wire.PlatformTalkCount,
                    RouteCount = b.Wire.RouteCount
                } : null
            }).ToList();

            return Result<List<BookmarkDto>>.Ok(bookmarkDtos);
        }
        catch (Exception ex)
        {
            return Result<List<BookmarkDto>>.Fail($"Failed to get bookmarks: {ex.Message}");
        }
    }

    /// <summary>
    /// Uses the same filter as the other bookmark methods, so a soft-deleted bookmark reads as
    /// false.
    /// </summary>
    public async Task<Result<bool>> HasBookmarkedWireAsync(
        Guid wireId, 
        Guid userId, 
        Guid organizationId, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            var isBookmarked = await _context.Bookmarks
                .AnyAsync(b => b.WireId == wireId && b.UserId == userId && b.OrganizationId == organizationId && b.DeletedAt == null, cancellationToken);

            return Result<bool>.Ok(isBookmarked);
        }
        catch (Exception ex)
        {
            return Result<bool>.Fail($"Failed to check bookmark: {ex.Message}");
        }
    }

    /// <summary>
    /// Only public profiles that are not soft-deleted are searched; results are ordered by profile
    /// creation, newest first, and paged afterwards.
    /// </summary>
    public async Task<Result<List<UserProfileDto>>> SearchUsersAsync(
        Guid organizationId,
        string searchQuery,
        Guid? excludeUserId = null,
        int skip = 0,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var query = _context.UserProfiles
                .Where(up => up.DeletedAt == null && up.IsPublic);

            // Exclude specific user if provided (e.g., current user)
            if (excludeUserId.HasValue)
            {
                // Keeps the given user, typically the caller, out of the results.
                query = query.Where(up => up.UserId != excludeUserId.Value);
            }

            // Search by username or display name
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // Both the term and the fields are lowercased, so matching ignores case: "ann"
                // matches "Ann" and "JOANNA". A null, empty or whitespace term adds no text filter
                // at all.
                var searchLower = searchQuery.ToLower();
                query = query.Where(up => 
                    up.DisplayName.ToLower().Contains(searchLower) ||
                    up.Username.ToLower().Contains(searchLower));
            }

            // Exclude users the excluded user already follows
            if (excludeUserId.HasValue)
            {
                // The followed ids are loaded into a list first and then used in the Contains
                // filter below, so profiles the excluded user already follows drop out of the
                // results.
                var connectedUserIds = await _context.Connections
                    .Where(c => c.FollowerUserId == excludeUserId.Value && c.DeletedAt == null)
                    .Select(c => c.FollowedUserId)
                    .ToListAsync(cancellationToken);
                
                query = query.Where(up => !connectedUserIds.Contains(up.UserId));
            }

            // Paging applies after the sort, and the projection maps AvatarUrl to
            // ProfilePictureUrl; the username is used for matching but not returned.
            var users = await query
                .OrderByDescending(up => up.CreatedAt)
                .Skip(skip)
                .Take(take)
                .Select(up => new UserProfileDto
                {
                    Id = up.UserId,
                    DisplayName = up.DisplayName,
                    Bio = up.Bio,
                    Location = up.Location,
                    ProfilePictureUrl = up.AvatarUrl,
                    FollowerCount = up.FollowerCount,
                    FollowingCount = up.FollowingCount,
                    CreatedAt = up.CreatedAt
                })
                .ToListAsync(cancellationToken);

            return Result<List<UserProfileDto>>.Ok(users);
        }
        catch (Exception ex)
        {
            return Result<List<UserProfileDto>>.Fail($"Failed to search users: {ex.Message}");
        }
    }

    public async Task<Result<List<LineDto>>> SearchLinesAsync(
        Guid organizationId,
        string? searchQuery,
        string? lineType = null,
        bool excludeUserLines = false,
        Guid? userId = null,
        int skip = 0,
        int take = 20,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only public, active lines that are not soft-deleted can match.
            var query = _context.Lines
                .Where(l => l.DeletedAt == null && !l.IsPrivate && l.IsActive);

            // Search by name or description
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // Description may be null, so it is checked before lowercasing; a line matches
                // when either its name or its description contains the term, ignoring case.
                var searchLower = searchQuery.ToLower();
                query = query.Where(l => 
                    l.Name.ToLower().Contains(searchLower) ||
                    (l.Description != null && l.Description.ToLower().Contains(searchLower)));
            }

            // Filter by line type
            if (!string.IsNullOrWhiteSpace(lineType))
            {
                // The line type must match exactly.
                query = query.Where(l => l.LineType == lineType);
            }

            // Exclude lines user is already a member of
            if (excludeUserLines && userId.HasValue)
            {
                // Needs both the flag and a user id; with the flag set but no user id, no
                // membership filtering happens.
                var memberLineIds = await _context.LineMemberships
                    .Where(lm => lm.UserId == userId.Value && lm.DeletedAt == null)
                    .Select(lm => lm.LineId)
                    .ToListAsync(cancellationToken);
                
                query = query.Where(l => !memberLineIds.Contains(l.Id));
            }

            // Largest lines come first, with ties broken by newest creation, then paging. IsMember
            // is worked out per line from active memberships and is false when no user id is
            // given.
            var lines = await query
                .OrderByDescending(l => l.MemberCount)
                .ThenByDescending(l => l.CreatedAt)
                .Skip(skip)
                .Take(take)
                .Select(l => new LineDto
                {
                    Id = l.Id,
                    Name = l.Name,
                    Description = l.Description,
                    CoverImageUrl = l.CoverImageUrl,
                    IconUrl = l.IconUrl,
                    LineType = l.LineType,
                    IsPublic = !l.IsPrivate,
                    RequiresApproval = l.RequiresApproval,
                    AllowWires = l.AllowWirePosts,
                    AllowPlatformTalk = l.AllowDiscussions,
                    CreatedByUserId = l.OwnerId,
                    MemberCount = l.MemberCount,
                    WireCount = l.WireCount,
                    IsMember = userId.HasValue && _context.LineMemberships
                        .Any(lm => lm.LineId == l.Id && lm.UserId == userId.Value && lm.DeletedAt == null),
                    CreatedAt = l.CreatedAt,
                    PublicId = l.PublicId
                })
                .ToListAsync(cancellationToken);

            // An empty page yields an empty list inside a successful result.
            return Result<List<LineDto>>.Ok(lines);
        }
        catch (Exception ex)
        {
            // Query errors are returned as a failure with the exception's message.
            return Result<List<LineDto>>.Fail($"Failed to search lines: {ex.Message}");
        }
    }
}
