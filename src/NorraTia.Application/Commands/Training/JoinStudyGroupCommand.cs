/*
 * Adds the signed-in user to a study group. The handler checks authentication, loads the group
 * unless it is soft-deleted, and refuses archived groups and users who already have an active
 * membership. Only then does it ask the group to take one more member, then create and save the
 * membership. Failures come back as Success false with a message. Database errors are not caught
 * here, so they reach the caller.
 */
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class JoinStudyGroupCommand : ICommand<JoinStudyGroupResult>
{
    public Guid StudyGroupId { get; set; }
}

public class JoinStudyGroupResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}

public class JoinStudyGroupCommandHandler : ICommandHandler<JoinStudyGroupCommand, JoinStudyGroupResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public JoinStudyGroupCommandHandler(
        IApplicationDbContext context,
        ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<JoinStudyGroupResult> HandleAsync(
        JoinStudyGroupCommand command,
        CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
        {
            return new JoinStudyGroupResult
            {
                Success = false,
                ErrorMessage = "User not authenticated."
            };
        }

        var group = await _context.TrainingStudyGroups
            .FirstOrDefaultAsync(g => g.Id == command.StudyGroupId && g.DeletedAt == null, ct);

        if (group == null)
        {
            return new JoinStudyGroupResult
            {
                Success = false,
                ErrorMessage = "Study group not found."
            };
        }

        // Status is compared as an exact, case-sensitive string, so only the value "Archived"
        // blocks joining.
        if (group.Status == "Archived")
        {
            return new JoinStudyGroupResult
            {
                Success = false,
                ErrorMessage = "This study group has been archived."
            };
        }

        // Soft-deleted membership rows are ignored, so a user whose earlier membership was deleted
        // passes this check and gets a new row.
        var alreadyMember = await _context.TrainingStudyGroupMembers
            .AnyAsync(m => m.StudyGroupId == command.StudyGroupId && m.UserId == userId && m.DeletedAt == null, ct);

        if (alreadyMember)
        {
            return new JoinStudyGroupResult
            {
                Success = false,
                ErrorMessage = "You are already a member of this group."
            };
        }

        // A false return is reported as a full group. This runs only after the duplicate check, so
        // a refused duplicate never reaches AddMember.
        if (!group.AddMember())
        {
            return new JoinStudyGroupResult
            {
                Success = false,
                ErrorMessage = "This study group is full."
            };
        }

        var member = TrainingStudyGroupMember.Create(group.Id, userId, "Member");
        _context.TrainingStudyGroupMembers.Add(member);
        // Whatever AddMember changed on the tracked group is saved in this same call as the new
        // membership row, which always has the role "Member".
        await _context.SaveChangesAsync(ct);

        return new JoinStudyGroupResult { Success = true };
    }
}
