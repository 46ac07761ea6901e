/*
 * Creates a prompt template for the current tenant's organization and returns the new template's
 * id inside a Result. The handler takes the organization from the application context, not from
 * the command. It returns a failure result when that organization already has a template with the
 * same name. Otherwise it builds the entity through PromptTemplate.Create, copies the optional
 * fields onto it, adds it through the repository and commits through the unit of work.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PromptManagement;

/// <summary>
/// The command carries no organization id, so the caller cannot choose which tenant the template
/// belongs to.
/// </summary>
public class CreatePromptTemplateCommand : ICommand<Result<Guid>>
{
    public string Name { get; set; } = string.Empty;
    public string PromptType { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPromptTemplate { get; set; } = string.Empty;
    public string? Variables { get; set; }
    public string? DefaultValues { get; set; }
}

public class CreatePromptTemplateCommandHandler : ICommandHandler<CreatePromptTemplateCommand, Result<Guid>>
{
    private readonly IRepository<PromptTemplate> _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IApplicationDbContext _context;

    public CreatePromptTemplateCommandHandler(
        IRepository<PromptTemplate> repository,
        IUnitOfWork unitOfWork,
        IApplicationDbContext context)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _context = context;
    }

    public async Task<Result<Guid>> HandleAsync(
        CreatePromptTemplateCommand command,
        CancellationToken cancellationToken = default)
    {
        // Requires a tenant; calling without one throws instead of returning a failure result.
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("Organization context is required");

        // Check for duplicate name
        var existing = await _repository.FindAsync(
            p => p.OrganizationId == organizationId && p.Name == command.Name,
            cancellationToken);

        // Only templates in the current organization are searched, so another tenant may already
        // use the same name.
        if (existing.Any())
        {
            // The failure path returns before anything is added or committed, so nothing is saved.
            return Result<Guid>.Fail($"A prompt template named '{command.Name}' already exists");
        }

        var template = PromptTemplate.Create(
            organizationId,
            command.Name,
            command.PromptType,
            command.Category,
            command.SystemPrompt,
            command.UserPromptTemplate);

        // These optional fields are set after Create and saved in the same commit.
        template.Description = command.Description;
        template.Variables = command.Variables;
        template.DefaultValues = command.DefaultValues;

        await _repository.AddAsync(template, cancellationToken);
        // The template is added before the commit, so it is included in the commit.
        await _unitOfWork.CommitAsync(cancellationToken);

        // The id is read from the entity itself after the commit.
        return Result<Guid>.Ok(template.Id);
    }
}
