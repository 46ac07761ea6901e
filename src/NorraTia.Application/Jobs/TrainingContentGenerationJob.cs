/*
 * Selects certification modules whose content is incomplete or flagged for regeneration, then
 * generates content for them one at a time through the training content generator service. The
 * same service supplies the status list and does the generation, so each run reads status first
 * and then calls the generator once per selected module. Modules whose codes start with PLAT- (in
 * any letter case) are filtered out. At most MaxModulesPerRun modules are handled per run, in
 * certification-then-module-code order. A failure on one module is counted and logged without
 * stopping the rest, while cancellation and any error outside the loop are logged and rethrown.
 */
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces.Training;

namespace NorraTia.Application.Jobs;

/// <summary>
/// Scheduled job that runs the full 10-pass grounded AI pipeline for certification modules.
/// Generates document, video script, and image prompts.
/// </summary>
public class TrainingContentGenerationJob : IScheduledJob
{
    private readonly ITrainingContentGeneratorService _contentGenerator;
    private readonly ILogger<TrainingContentGenerationJob> _logger;

    /// <summary>
    /// Maximum modules to process per scheduled run (to avoid overwhelming the system)
    /// </summary>
    private const int MaxModulesPerRun = 10;

    public string JobName => "training-content-generation";
    /// <summary>
    /// Standard five-field cron: minute 0, hour 3, every day of the month, every month, every
    /// weekday.
    /// </summary>
    public string CronExpression => "0 3 * * *"; // Daily at 3 AM UTC
    public TimeSpan? Interval => null;
    public TimeSpan ExpectedDuration => TimeSpan.FromMinutes(60);
    public bool IsEnabled => true;
    public string Description => "Runs full 10-pass grounded AI pipeline (Gemini+Grok+LOC+GPT+Imagen) for certification modules";

    public TrainingContentGenerationJob(
        ITrainingContentGeneratorService contentGenerator,
        ILogger<TrainingContentGenerationJob> logger)
    {
        _contentGenerator = contentGenerator;
        _logger = logger;
    }

    public async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting Training Content Generation Job (10-pass pipeline)");

        try
        {
            // Get all modules that need content generation
            var allStatus = await _contentGenerator.GetContentStatusAsync(null, cancellationToken);

            // PLAT- platform modules are excluded so they don't trigger regenerations.
            var rawPending = allStatus
                .Where(s => !s.HasDocument || !s.HasVideoScript || s.NeedsRegeneration)
                .Where(s => !s.ModuleCode.StartsWith("PLAT-", StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.CertificationName)
                .ThenBy(s => s.ModuleCode);

            // The query above is deferred, and Take applies the cap after ordering. With 14
            // pending modules, the first 10 by certification name then module code run now, and
            // the other 4 are picked up by a later run if they still show as pending.
            var pendingModules = rawPending
                .Take(MaxModulesPerRun)
                .ToList();

            if (pendingModules.Count == 0)
            {
                _logger.LogInformation("No modules need content generation");
                return;
            }

            _logger.LogInformation("Found {Count} modules needing content generation via 10-pass pipeline", pendingModules.Count);

            var successCount = 0;
            var failCount = 0;

            foreach (var module in pendingModules)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    _logger.LogInformation("Generating content for {ModuleCode} ({ModuleTitle}) in {Certification}",
                        module.ModuleCode, module.ModuleTitle, module.CertificationName);

                    // NeedsRegeneration is forwarded unchanged, so a module picked only for a
                    // missing document or video script passes false and a flagged module passes
                    // true.
                    var result = await _contentGenerator.GenerateModuleContentAsync(
                        module.ModuleId,
                        module.NeedsRegeneration,
                        cancellationToken);

                    if (result.Success)
                    {
                        successCount++;
                        _logger.LogInformation("Generated content for {ModuleCode}: doc={Doc}, script={Script}, images={Images}",
                            result.ModuleCode, result.DocumentGenerated, result.VideoScriptGenerated, result.ImagePromptsCount);
                    }
                    else
                    {
                        // Both failure paths, a false Success here and an exception below,
                        // increment failCount. When the loop finishes, succeeded plus failed
                        // therefore equals the number of selected modules in the summary.
                        failCount++;
                        _logger.LogWarning("Content generation returned failure for {ModuleCode}: {Error}",
                            result.ModuleCode, result.ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    // An OperationCanceledException from the generator also lands here and is
                    // counted as a failure. If another module remains, the
                    // ThrowIfCancellationRequested at the top of the next iteration then ends the
                    // run.
                    failCount++;
                    _logger.LogError(ex, "Failed to generate content for module {ModuleCode}", module.ModuleCode);
                    // Continue with other modules
                }
            }

            _logger.LogInformation("Training Content Generation Job completed: {Success} succeeded, {Failed} failed out of {Total}",
                successCount, failCount, pendingModules.Count);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("Training Content Generation Job was cancelled");
            // Rethrown so the caller sees the run as cancelled rather than completed.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Training Content Generation Job failed");
            throw;
        }
    }

}
