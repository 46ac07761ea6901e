/*
 * Declares evaluation of one experiment, keyed by its id. It covers picking a variant for a
 * session, checking significance and sample size, and choosing a winner with its confidence.
 * Variant performance is returned in a dictionary keyed by string.
 */
using NorraTia.Domain.Entities;

namespace NorraTia.Application.Interfaces
{
    public interface IPromptExperimentService
    {
        /// <summary>
        /// The variant is chosen per session id string, not per user id.
        /// </summary>
        Task<string> SelectVariantAsync(Guid experimentId, string sessionId, CancellationToken cancellationToken = default);
        Task<decimal> CalculateStatisticalSignificanceAsync(Guid experimentId, CancellationToken cancellationToken = default);
        Task<bool> HasMinimumSamplesAsync(Guid experimentId, CancellationToken cancellationToken = default);
        Task<(string WinningVariant, decimal Confidence)> DetermineWinnerAsync(Guid experimentId, CancellationToken cancellationToken = default);
        Task<Dictionary<string, VariantPerformance>> GetVariantPerformanceAsync(Guid experimentId, CancellationToken cancellationToken = default);
    }
}
