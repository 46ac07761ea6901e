/*
 * Creates an organization-owned custom training program on behalf of the current user. The handler
 * requires an authenticated user and a tenant, a non-blank name and a passing score from 50 to
 * 100. It refuses once the organization already has 25 programs that are neither soft-deleted nor
 * archived. It then builds the entity through CustomTrainingProgram.Create with the name and
 * description trimmed, saves it, and returns the new id.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.Training;

public class CreateCustomProgramCommand : ICommand<CreateCustomProgramResult>
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Passed to the entity as a free string; the handler does not check it against a fixed set.
    /// </summary>
    public string Difficulty { get; set; } = "Beginner";
    public int EstimatedMinutes { get; set; } = 30;
    public int PassingScorePercent { get; set; } = 70;
    public string? Tags { get; set; }
}

public class CreateCustomProgramResult
{
    public bool Success { get; set; }
    public Guid ProgramId { get; set; }
    public string? ErrorMessage { get; set; }
}

public class CreateCustomProgramCommandHandler : ICommandHandler<CreateCustomProgramCommand, CreateCustomProgramResult>
{
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;

    public CreateCustomProgramCommandHandler(IApplicationDbContext context, ICurrentUserService currentUserService)
    {
        _context = context;
        _currentUserService = currentUserService;
    }

    public async Task<CreateCustomProgramResult> HandleAsync(CreateCustomProgramCommand command, CancellationToken ct = default)
    {
        var userId = _currentUserService.UserId;
        if (userId == Guid.Empty)
            return new CreateCustomProgramResult { Success = false, ErrorMessage = "User not authenticated." };

        var orgId = _context.CurrentTenantId ?? Guid.Empty;
        if (orgId == Guid.Empty)
            return new CreateCustomProgramResult { Success = false, ErrorMessage = "No organization context." };

        if (string.IsNullOrWhiteSpace(command.Name))
            return new CreateCustomProgramResult { Success = false, ErrorMessage = "Program name is required." };

        // Inclusive bounds: 49 is rejected, 50 and 100 are accepted.
        if (command.PassingScorePercent < 50 || command.PassingScorePercent > 100)
            return new CreateCustomProgramResult { Success = false, ErrorMessage = "Passing score must be between 50% and 100%." };

        // Enforce reasonable per-org limits
        var programCount = await _context.CustomTrainingPrograms
            .CountAsync(p => p.OrganizationId == orgId && p.DeletedAt == null && p.Status != "Archived", ct);

        // Only programs with no DeletedAt and a Status other than "Archived" count, so with 24
        // counted the 25th is allowed, with 25 the request fails, and archiving or deleting one
        // frees a slot.
        if (programCount >= 25)
            return new CreateCustomProgramResult { Success = false, ErrorMessage = "Maximum of 25 active programs per organization." };

        // The name is trimmed after the blank check, so it is never empty; a null Description
        // stays null.
        var program = CustomTrainingProgram.Create(
            orgId, userId,
            command.Name.Trim(),
            command.Description?.Trim(),
            command.Difficulty,
            command.EstimatedMinutes,
            command.PassingScorePercent);

        _context.CustomTrainingPrograms.Add(program);
        await _context.SaveChangesAsync(ct);

        return new CreateCustomProgramResult { Success = true, ProgramId = program.Id };
    }
}
