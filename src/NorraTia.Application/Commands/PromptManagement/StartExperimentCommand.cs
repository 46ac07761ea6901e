/*
 * Creates and immediately starts a prompt experiment for the current organization. The handler
 * takes the tenant id from the database context and builds the experiment from the command's name,
 * hypothesis, variants, control variant and minimum sample size. It sets the confidence level and
 * calls Start, then adds and commits the experiment and returns its id.
 */
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Common;

namespace NorraTia.Application.Commands.PromptManagement;

public class StartExperimentCommandHandler : ICommandHandler<StartExperimentCommand, NorraTia.Application.Common.Result<Guid>>
{
    private readonly IRepository<PromptExperiment> _repository;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IApplicationDbContext _context;

    public StartExperimentCommandHandler(
        IRepository<PromptExperiment> repository,
        IUnitOfWork unitOfWork,
        IApplicationDbContext context)
    {
        _repository = repository;
        _unitOfWork = unitOfWork;
        _context = context;
    }

    public async Task<NorraTia.Application.Common.Result<Guid>> HandleAsync(StartExperimentCommand command, CancellationToken cancellationToken = default)
    {
        // Without a current tenant this throws instead of returning a failure result, so callers
        // must run it inside an organization context.
        var organizationId = _context.CurrentTenantId ?? throw new InvalidOperationException("Organization context is required");

        var experiment = PromptExperiment.Create(
            organizationId,
            command.Name,
            command.Hypothesis,
            command.Variants,
            command.ControlVariantId,
            command.MinSampleSize);

        experiment.ConfidenceLevel = command.ConfidenceLevel;
        // Start runs before the add and commit, so the experiment is stored already started.
        experiment.Start();

        await _repository.AddAsync(experiment, cancellationToken);
        await _unitOfWork.CommitAsync(cancellationToken);

        return NorraTia.Application.Common.Result<Guid>.Ok(experiment.Id);
    }
}

public class StartExperimentCommand : ICommand<NorraTia.Application.Common.Result<Guid>>
{
    public string Name { get; set; } = string.Empty;
    public string Hypothesis { get; set; } = string.Empty;
    public string Variants { get; set; } = string.Empty;
    public string ControlVariantId { get; set; } = string.Empty;
    /// <summary>
    /// When left unset, the sample size is 100 and the confidence level is 0.95.
    /// </summary>
    public int MinSampleSize { get; set; } = 100;
    public decimal ConfidenceLevel { get; set; } = 0.95m;
}
