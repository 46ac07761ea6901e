/*
 * Replaces a prompt template's content by recording a new version and pointing the template at it.
 * The handler resolves the current tenant, loads the template, and rejects it if missing or owned
 * by another organization. It creates a version numbered one past the template's current number,
 * with the old active version as its predecessor, and updates the template. Both changes are
 * committed together, then the vision prompt cache is cleared. The command carries the new
 * prompts, change description, optional variables, default values and version tag.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common;
using NorraTia.Application.Services;

namespace NorraTia.Application.Commands.PromptManagement;

public class UpdatePromptTemplateCommandHandler : ICommandHandler<UpdatePromptTemplateCommand, NorraTia.Application.Common.Result>
{
    private readonly IRepository<PromptTemplate> _templateRepository;
    private readonly IRepository<PromptVersion> _versionRepository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IApplicationDbContext _context;
    private readonly ICurrentUserService _currentUserService;
    private readonly IVisionPromptService _visionPromptService;

    public UpdatePromptTemplateCommandHandler(
        IRepository<PromptTemplate> templateRepository,
        IRepository<PromptVersion> versionRepository,
        IUnitOfWork unitOfWork,
        IApplicationDbContext context,
        ICurrentUserService currentUserService,
        IVisionPromptService visionPromptService)
    {
        _templateRepository = templateRepository;
        _versionRepository = versionRepository;
        _unitOfWork = unitOfWork;
        _context = context;
        _currentUserService = currentUserService;
        _visionPromptService = visionPromptService;
    }

    public async Task<NorraTia.Application.Common.Result> HandleAsync(UpdatePromptTemplateCommand command, CancellationToken cancellationToken = default)
    {
        // A missing tenant throws here, while a missing or foreign template returns a failure
        // result.
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("Organization context is required");

        var template = await _templateRepository.GetByIdAsync(command.TemplateId, cancellationToken);
        if (template == null)
            return NorraTia.Application.Common.Result.Fail("Prompt template not found");

        if (template.OrganizationId != organizationId)
            return NorraTia.Application.Common.Result.Fail("Access denied");

        // Create new version
        var previousVersionId = template.ActiveVersionId;
        // For example, if CurrentVersionNumber is 3, the new version is numbered 4 and links back
        // to the version that was active before this call.
        var newVersion = PromptVersion.Create(
            template.Id,
            template.CurrentVersionNumber + 1,
            command.SystemPrompt,
            command.UserPromptTemplate,
            command.ChangeDescription,
            previousVersionId);
        newVersion.VersionTag = command.VersionTag;
        newVersion.CreatedBy = _currentUserService.UserId.ToString();

        // Update template
        template.UpdateContent(command.SystemPrompt, command.UserPromptTemplate, command.ChangeDescription);
        template.Variables = command.Variables;
        template.DefaultValues = command.DefaultValues;
        template.UpdatedBy = _currentUserService.UserId.ToString();

        await _versionRepository.AddAsync(newVersion, cancellationToken);
        // This is set only after the previous active id was captured for the new version, so the
        // link back to the old version survives. Both changes are saved by the single commit
        // below.
        template.ActiveVersionId = newVersion.Id;

        await _unitOfWork.CommitAsync(cancellationToken);
        // The cache is cleared only after the commit succeeds, so a failed save leaves the cached
        // prompts in place.
        await _visionPromptService.ClearCacheAsync();

        return NorraTia.Application.Common.Result.Ok();
    }
}

public class UpdatePromptTemplateCommand : ICommand<NorraTia.Application.Common.Result>
{
    public Guid TemplateId { get; set; }
    public string SystemPrompt { get; set; } = string.Empty;
    public string UserPromptTemplate { get; set; } = string.Empty;
    public string ChangeDescription { get; set; } = string.Empty;
    public string? Variables { get; set; }
    public string? DefaultValues { get; set; }
    public string? VersionTag { get; set; }
}
