/*
 * Records one measured sample for a prompt experiment. The handler loads the experiment and
 * rejects it when it is missing or not running. It then builds an ExperimentMetric from the
 * command, adds the optional score and custom metrics, queues the metric, bumps the experiment's
 * sample count, and commits both changes with one unit-of-work call.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PromptManagement;

public class RecordExperimentMetricCommand : ICommand<Result>
{
    public Guid ExperimentId { get; set; }
    public Guid? VisionAnalysisLogId { get; set; }
    public string VariantId { get; set; } = string.Empty;
    public string SessionId { get; set; } = string.Empty;
    public bool IsSuccess { get; set; }
    public int ProcessingTime { get; set; }
    public int TokensUsed { get; set; }
    public decimal Cost { get; set; }
    public decimal? SuccessScore { get; set; }
    public string? CustomMetrics { get; set; }
}

public class RecordExperimentMetricCommandHandler : ICommandHandler<RecordExperimentMetricCommand, Result>
{
    private readonly IRepository<PromptExperiment> _experimentRepository;
    private readonly IRepository<ExperimentMetric> _metricRepository;
    private readonly IUnitOfWork _unitOfWork;

    public RecordExperimentMetricCommandHandler(
        IRepository<PromptExperiment> experimentRepository,
        IRepository<ExperimentMetric> metricRepository,
        IUnitOfWork unitOfWork)
    {
        _experimentRepository = experimentRepository;
        _metricRepository = metricRepository;
        _unitOfWork = unitOfWork;
    }

    public async Task<Result> HandleAsync(
        RecordExperimentMetricCommand command,
        CancellationToken cancellationToken = default)
    {
        var experiment = await _experimentRepository.GetByIdAsync(command.ExperimentId, cancellationToken);
        if (experiment == null)
        {
            return Result.Fail("Experiment not found");
        }

        // The check is an exact, case-sensitive match on "Running", so any other status text fails
        // and no metric is stored.
        if (experiment.Status != "Running")
        {
            return Result.Fail($"Experiment is not running (status: {experiment.Status})");
        }

        var metric = ExperimentMetric.Create(
            command.ExperimentId,
            command.VariantId,
            command.SessionId,
            command.IsSuccess,
            command.ProcessingTime,
            command.TokensUsed,
            command.Cost,
            command.VisionAnalysisLogId);

        // The score is applied only when the caller supplied one; otherwise the metric keeps
        // whatever Create gave it.
        if (command.SuccessScore.HasValue)
        {
            metric.SetSuccessScore(command.SuccessScore.Value);
        }

        // Both null and empty strings skip AddCustomMetrics, so an empty payload never reaches the
        // entity.
        if (!string.IsNullOrEmpty(command.CustomMetrics))
        {
            metric.AddCustomMetrics(command.CustomMetrics);
        }

        await _metricRepository.AddAsync(metric, cancellationToken);

        // Update experiment sample count
        experiment.RecordSample();

        // The single commit covers both the queued metric and the RecordSample change on the
        // experiment.
        await _unitOfWork.CommitAsync(cancellationToken);

        return Result.Ok();
    }
}
