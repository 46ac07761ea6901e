using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service for running A/B tests between prompt template versions
/// </summary>
public class PromptExperimentService : IPromptExperimentService
{
    private readonly IRepository<PromptExperiment> _experimentRepository;
    private readonly IRepository<ExperimentMetric> _metricRepository;

    public PromptExperimentService(
        IRepository<PromptExperiment> experimentRepository,
        IRepository<ExperimentMetric> metricRepository)
    {
        _experimentRepository = experimentRepository;
        _metricRepository = metricRepository;
    }

    /// <summary>
    /// Select variant for experiment using deterministic hash-based allocation
    /// </summary>
    public async Task<string> SelectVariantAsync(
        Guid experimentId,
        string sessionId,
        CancellationToken cancellationToken = default)
    {
        var experiment = await _experimentRepository.GetByIdAsync(experimentId, cancellationToken);
        if (experiment == null)
            throw new InvalidOperationException($"Experiment {experimentId} not found");

        // Status is compared as exact, case-sensitive text.
        if (experiment.Status != "Running")
            throw new InvalidOperationException($"Experiment is not running (status: {experiment.Status})");

        // Parse variants from JSON
        var variants = JsonSerializer.Deserialize<List<ExperimentVariant>>(experiment.Variants);
        if (variants == null || variants.Count == 0)
            throw new InvalidOperationException("Experiment has no variants defined");

        // Check if this session already has a variant assigned
        var existingMetric = await _metricRepository.QueryNoTracking()
            .Where(m => m.ExperimentId == experimentId && m.SessionId == sessionId)
            .FirstOrDefaultAsync(cancellationToken);

        // An earlier recorded metric wins over the hash, so a session keeps the variant it was
        // first measured on.
        if (existingMetric != null)
            return existingMetric.VariantId;

        // Deterministic variant selection based on session hash
        // This ensures same session always gets same variant
        var hash = ComputeHash($"{experimentId}:{sessionId}");
        // The hash is non-negative, so the index is within 0..Count-1; Weight on the variants is
        // not used, so allocation is even.
        var selectedIndex = hash % variants.Count;

        return variants[selectedIndex].Id;
    }

    /// <summary>
    /// Calculate statistical significance using Chi-square test
    /// </summary>
    public async Task<decimal> CalculateStatisticalSignificanceAsync(
        Guid experimentId,
        CancellationToken cancellationToken = default)
    {
        var metrics = await _metricRepository.QueryNoTracking()
            .Where(m => m.ExperimentId == experimentId)
            .ToListAsync(cancellationToken);

        // 1.0 means no evidence of a difference; DetermineWinnerAsync reads it as zero confidence.
        if (metrics.Count == 0)
            return 1.0m; // No data, no significance

        // Group metrics by variant
        var variantGroups = metrics.GroupBy(m => m.VariantId).ToList();

        if (variantGroups.Count < 2)
            return 1.0m; // Need at least 2 variants

        // Calculate success rates per variant
        var totalSamples = metrics.Count;
        var totalSuccesses = metrics.Count(m => m.IsSuccess);
        // All variants are pooled into one success rate, which gives the expected counts for each
        // variant.
        var overallSuccessRate = (decimal)totalSuccesses / totalSamples;

        // Chi-square test statistic
        decimal chiSquare = 0;

        foreach (var variant in variantGroups)
        {
            var variantSamples = variant.Count();
            var variantSuccesses = variant.Count(m => m.IsSuccess);

            // Expected values
            var expectedSuccesses = variantSamples * overallSuccessRate;
            var expectedFailures = variantSamples * (1 - overallSuccessRate);

            // Chi-square formula: Σ((observed - expected)² / expected)
            if (expectedSuccesses > 0)
            {
                var successDiff = variantSuccesses - expectedSuccesses;
                chiSquare += (decimal)(Math.Pow((double)successDiff, 2) / (double)expectedSuccesses);
            }

            if (expectedFailures > 0)
            {
                var variantFailures = variantSamples - variantSuccesses;
                // Since variantSamples - expectedSuccesses equals expectedFailures, this is
                // observed failures minus expected failures.
                var failDiff = variantFailures - (variantSamples - expectedSuccesses);
                chiSquare += (decimal)(Math.Pow((double)failDiff, 2) / (double)expectedFailures);
            }
        }

        // Degrees of freedom: (rows - 1) * (cols - 1) = (2 - 1) * (variants - 1)
        var degreesOfFreedom = variantGroups.Count - 1;

        // Convert chi-square to p-value (approximate)
        // Using simplified approach: higher chi-square = lower p-value
        var pValue = ApproximatePValue((double)chiSquare, degreesOfFreedom);

        // The result is one of 1.0, 0.5, 0.05, 0.01 or 0.001, not a continuous p-value.
        return (decimal)pValue;
    }

    /// <summary>
    /// Check if experiment has minimum sample size
    /// </summary>
    public async Task<bool> HasMinimumSamplesAsync(
        Guid experimentId,
        CancellationToken cancellationToken = default)
    {
        var experiment = await _experimentRepository.GetByIdAsync(experimentId, cancellationToken);
        if (experiment == null)
            return false;

        // Reads the stored TotalSamples on the experiment, not the count of metric rows.
        return experiment.TotalSamples >= experiment.MinSampleSize;
    }

    /// <summary>
    /// Determine winning variant if statistically significant
    /// </summary>
    public async Task<(string? WinningVariant, decimal Confidence)> DetermineWinnerAsync(
        Guid experimentId,
        CancellationToken cancellationToken = default)
    {
        var hasMinSamples = await HasMinimumSamplesAsync(experimentId, cancellationToken);
        if (!hasMinSamples)
            return (null, 0m);

        var variantPerformance = await GetVariantPerformanceAsync(experimentId, cancellationToken);

        // A single variant cannot be compared, so no winner and zero confidence are returned.
        if (variantPerformance.Count < 2)
            return (null, 0m);

        // Find best performing variant by success rate
        var bestVariant = variantPerformance.Values
            .OrderByDescending(v => v.SuccessRate)
            .First();

        // Calculate statistical significance
        var pValue = await CalculateStatisticalSignificanceAsync(experimentId, cancellationToken);

        // Convert p-value to confidence (0-1 scale, inverted: lower p = higher confidence)
        var confidence = 1.0m - pValue;

        // Only declare winner if statistically significant (p <= 0.05, confidence >= 0.95)
        if (pValue > 0.05m)
            return (null, confidence);

        return (bestVariant.VariantId, confidence);
    }

    /// <summary>
    /// Get performance metrics for each variant
    /// </summary>
    public async Task<Dictionary<string, VariantPerformance>> GetVariantPerformanceAsync(
        Guid experimentId,
        CancellationToken cancellationToken = default)
    {
        var metrics = await _metricRepository.QueryNoTracking()
            .Where(m => m.ExperimentId == experimentId)
            .ToListAsync(cancellationToken);

        var grouped = metrics.GroupBy(m => m.VariantId);

        var performance = new Dictionary<string, VariantPerformance>();

        foreach (var group in grouped)
        {
            var variantMetrics = group.ToList();
            var totalSamples = variantMetrics.Count;
            var successCount = variantMetrics.Count(m => m.IsSuccess);

            performance[group.Key] = new VariantPerformance
            {
                VariantId = group.Key,
                TotalSamples = totalSamples,
                SuccessCount = successCount,
                SuccessRate = totalSamples > 0 ? (decimal)successCount / totalSamples : 0m,
                AverageCost = totalSamples > 0 ? variantMetrics.Average(m => m.Cost) : 0m,
                AverageProcessingTime = totalSamples > 0 ? (int)variantMetrics.Average(m => m.ProcessingTime) : 0,
                AverageSuccessScore = variantMetrics.Any(m => m.SuccessScore.HasValue)
                    ? variantMetrics.Where(m => m.SuccessScore.HasValue).Average(m => m.SuccessScore!.Value)
                    : null,
            };
        }

        return performance;
    }

    // Helper methods

    private static int ComputeHash(string input)
    {
        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
            // The first four bytes of the digest are read as an int; Math.Abs throws
            // OverflowException for int.MinValue.
            return Math.Abs(BitConverter.ToInt32(hash, 0));
        }
    }

    /// <summary>
    /// Approximate p-value from chi-square statistic (simplified)
    /// </summary>
    private static double ApproximatePValue(double chiSquare, int degreesOfFreedom)
    {
        if (chiSquare <= 0)
            return 1.0; // No difference

        // Critical value for p = 0.05 at one degree of freedom, shifted for more degrees of freedom
        var criticalValue = 3.841 + (degreesOfFreedom - 1) * 2.0;

        if (chiSquare < criticalValue)
            return 0.5;

        // Bands scale the threshold: below 1.5x gives 0.05, below 2x gives 0.01, otherwise 0.001;
        // for 1 degree of freedom that is below 5.76, then below 7.68.
        if (chiSquare < criticalValue * 1.5)
            return 0.05;

        if (chiSquare < criticalValue * 2.0)
            return 0.01;

        return 0.001;
    }
}

/// <summary>
/// Variant definition in experiment
/// </summary>
class ExperimentVariant
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public Guid PromptTemplateId { get; set; }
    public decimal Weight { get; set; } = 1.0m; // Allocation percentage
}
