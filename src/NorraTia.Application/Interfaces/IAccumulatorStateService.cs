/*
 * Declares a store of decimal accumulator values addressed by AccumulatorKey. Every write (set,
 * add, reset and boundary reset) takes a simulation time, while reads and existence checks take
 * none. The boundary reset also takes a policy and a boundary from the RailCommand enums.
 */
using NorraTia.Domain.Enums.RailCommand;

namespace NorraTia.Application.Interfaces
{
    /// <summary>
    /// Tenant-scoped accumulator state store.
    /// Values are decimal because accumulators hold decimal counts.
    /// </summary>
    public interface IAccumulatorStateService
    {
        Task<decimal> ReadAsync(AccumulatorKey key, CancellationToken ct = default);

        Task<bool> ExistsAsync(AccumulatorKey key, CancellationToken ct = default);

        /// <summary>
        /// SetAsync and AddAsync both return a decimal, and both reset methods return a bool.
        /// </summary>
        Task<decimal> SetAsync(AccumulatorKey key, decimal value, DateTime simTime, CancellationToken ct = default);

        Task<decimal> AddAsync(AccumulatorKey key, decimal delta, DateTime simTime, CancellationToken ct = default);

        Task<bool> ResetAsync(AccumulatorKey key, DateTime simTime, CancellationToken ct = default);

        Task<bool> ResetForBoundaryAsync(
            AccumulatorKey key,
            AccumulatorResetPolicy policy,
            AccumulatorResetBoundary boundary,
            DateTime simTime,
            CancellationToken ct = default);
    }
}
