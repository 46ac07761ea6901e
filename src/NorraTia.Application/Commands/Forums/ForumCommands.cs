/*
 * Handles three forum actions: starting a thread in a category, posting a reply, and marking a
 * reply as a thread's accepted answer. Each handler first checks the records it depends on through
 * IApplicationDbContext and returns Success false with a message when a check fails. Otherwise it
 * changes entities through their own methods and then calls SaveChangesAsync once. Creating a
 * thread or a reply also updates the category's counters and last activity, so the new entity and
 * the counter updates are saved together. Unlike the FinOps handlers, these do not catch
 * exceptions, so database errors reach the caller.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using ForumReplyEntity = NorraTia.Domain.Entities.ForumReply;
using ForumThreadEntity = NorraTia.Domain.Entities.ForumThread;

namespace NorraTia.Application.Commands.Forums;

/// <summary>
/// Command to create a new forum thread
/// </summary>
public class CreateForumThreadCommand : ICommand<CreateForumThreadResult>
{
    /// <summary>
    /// Supplied by the caller rather than read from a tenant service; the category must belong to
    /// this organization.
    /// </summary>
    public Guid OrganizationId { get; set; }
    public Guid CategoryId { get; set; }
    public Guid AuthorId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string? Tags { get; set; } // Comma-separated
}

/// <summary>
/// Result of creating a forum thread
/// </summary>
public class CreateForumThreadResult
{
    public bool Success { get; set; }
    public Guid ThreadId { get; set; }
    public string Slug { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating forum threads
/// </summary>
public class CreateForumThreadCommandHandler : ICommandHandler<CreateForumThreadCommand, CreateForumThreadResult>
{
    private readonly IApplicationDbContext _context;

    public CreateForumThreadCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CreateForumThreadResult> HandleAsync(
        CreateForumThreadCommand command,
        CancellationToken cancellationToken = default)
    {
        // Verify category exists and belongs to organization
        var category = await _context.ForumCategories
            .FirstOrDefaultAsync(
                c => c.Id == command.CategoryId && c.OrganizationId == command.OrganizationId && c.DeletedAt == null,
                cancellationToken);

        // A missing ID, a category of another organization and a soft-deleted category all give
        // this same result.
        if (category == null)
        {
            return new CreateForumThreadResult
            {
                Success = false,
                ErrorMessage = "Category not found"
            };
        }

        // Create thread
        var thread = ForumThreadEntity.Create(
            command.OrganizationId,
            command.CategoryId,
            command.AuthorId,
            command.Title,
            command.Content,
            command.Tags);

        // The thread is only tracked here; it and the category updates below are written by the
        // single save.
        await _context.ForumThreads.AddAsync(thread, cancellationToken);

        // Update category metadata
        category.IncrementThreadCount();
        category.UpdateLastActivity(thread.Id);

        await _context.SaveChangesAsync(cancellationToken);

        // The slug is read from the created entity; the handler does not derive it.
        return new CreateForumThreadResult
        {
            Success = true,
            ThreadId = thread.Id,
            Slug = thread.Slug
        };
    }
}

/// <summary>
/// Command to create a forum reply
/// </summary>
public class CreateForumReplyCommand : ICommand<CreateForumReplyResult>
{
    public Guid ThreadId { get; set; }
    public Guid AuthorId { get; set; }
    public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Null for a top-level reply; when set, it must name a reply in the same thread.
    /// </summary>
    public Guid? ParentReplyId { get; set; }
}

/// <summary>
/// Result of creating a forum reply
/// </summary>
public class CreateForumReplyResult
{
    public bool Success { get; set; }
    public Guid ReplyId { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for creating forum replies
/// </summary>
public class CreateForumReplyCommandHandler : ICommandHandler<CreateForumReplyCommand, CreateForumReplyResult>
{
    private readonly IApplicationDbContext _context;

    public CreateForumReplyCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<CreateForumReplyResult> HandleAsync(
        CreateForumReplyCommand command,
        CancellationToken cancellationToken = default)
    {
        // Verify thread exists
        var thread = await _context.ForumThreads
            .Include(t => t.Category)
            .FirstOrDefaultAsync(t => t.Id == command.ThreadId && t.DeletedAt == null, cancellationToken);

        // Category is loaded with the thread because its counters and last activity are updated
        // below; a soft-deleted thread counts as missing.
        if (thread == null)
        {
            return new CreateForumReplyResult
            {
                Success = false,
                ErrorMessage = "Thread not found"
            };
        }

        // The lock is checked before the parent reply, so a locked thread always reports the lock.
        if (thread.IsLocked)
        {
            return new CreateForumReplyResult
            {
                Success = false,
                ErrorMessage = "Thread is locked and cannot accept new replies"
            };
        }

        // Verify parent reply exists if specified
        if (command.ParentReplyId.HasValue)
        {
            // A parent reply that belongs to a different thread fails this check, which keeps each
            // reply tree inside one thread.
            var parentExists = await _context.ForumReplies
                .AnyAsync(r => r.Id == command.ParentReplyId.Value && r.ThreadId == command.ThreadId, cancellationToken);

            if (!parentExists)
            {
                return new CreateForumReplyResult
                {
                    Success = false,
                    ErrorMessage = "Parent reply not found"
                };
            }
        }

        // Create reply
        var reply = ForumReplyEntity.Create(
            command.ThreadId,
            command.AuthorId,
            command.Content,
            command.ParentReplyId);

        // Added and tracked only; the reply and the thread and category updates are persisted
        // together by the save below.
        await _context.ForumReplies.AddAsync(reply, cancellationToken);

        // Update thread metadata
        thread.IncrementReplies(command.AuthorId);

        // Update category metadata
        thread.Category.IncrementPostCount();
        // Category activity points at the thread, not at the reply, which matches what thread
        // creation records.
        thread.Category.UpdateLastActivity(thread.Id);

        await _context.SaveChangesAsync(cancellationToken);

        return new CreateForumReplyResult
        {
            Success = true,
            ReplyId = reply.Id
        };
    }
}

/// <summary>
/// Command to mark a reply as the accepted answer
/// </summary>
public class MarkForumAnswerCommand : ICommand<MarkForumAnswerResult>
{
    public Guid ThreadId { get; set; }
    public Guid ReplyId { get; set; }
    public Guid UserId { get; set; } // Only thread author can mark answer
}

/// <summary>
/// Result of marking a reply as answer
/// </summary>
public class MarkForumAnswerResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

/// <summary>
/// Handler for marking forum answers
/// </summary>
public class MarkForumAnswerCommandHandler : ICommandHandler<MarkForumAnswerCommand, MarkForumAnswerResult>
{
    private readonly IApplicationDbContext _context;

    public MarkForumAnswerCommandHandler(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<MarkForumAnswerResult> HandleAsync(
        MarkForumAnswerCommand command,
        CancellationToken cancellationToken = default)
    {
        // The thread must exist and not be soft-deleted before the author check can run.
        var thread = await _context.ForumThreads
            .FirstOrDefaultAsync(t => t.Id == command.ThreadId && t.DeletedAt == null, cancellationToken);

        if (thread == null)
        {
            return new MarkForumAnswerResult
            {
                Success = false,
                ErrorMessage = "Thread not found"
            };
        }

        // Only thread author can mark answer
        if (thread.AuthorId != command.UserId)
        {
            // Only a match on the thread's AuthorId passes; no other user can mark an answer
            // through this handler.
            return new MarkForumAnswerResult
            {
                Success = false,
                ErrorMessage = "Only the thread author can mark an answer"
            };
        }

        // Verify reply exists and belongs to thread
        var reply = await _context.ForumReplies
            .FirstOrDefaultAsync(r => r.Id == command.ReplyId && r.ThreadId == command.ThreadId, cancellationToken);

        // The reply must belong to this thread, so a reply ID from another thread is refused.
        if (reply == null)
        {
            return new MarkForumAnswerResult
            {
                Success = false,
                ErrorMessage = "Reply not found"
            };
        }

        // Unmark previous answer if exists
        if (thread.AcceptedAnswerId.HasValue && thread.AcceptedAnswerId != command.ReplyId)
        {
            // Runs only when a different reply was accepted before, so marking the same reply
            // again skips this lookup.
            var previousAnswer = await _context.ForumReplies
                .FirstOrDefaultAsync(r => r.Id == thread.AcceptedAnswerId.Value, cancellationToken);

            // If the previous reply row is not found, the query returns null and nothing is
            // unmarked.
            previousAnswer?.UnmarkAsAnswer();
        }

        // Mark new answer
        thread.MarkAnswer(command.ReplyId);
        // MarkAnswer is called on the thread and MarkAsAnswer on the reply, and the one save below
        // writes both together with any unmarking above.
        reply.MarkAsAnswer();

        await _context.SaveChangesAsync(cancellationToken);

        return new MarkForumAnswerResult
        {
            Success = true
        };
    }
}
