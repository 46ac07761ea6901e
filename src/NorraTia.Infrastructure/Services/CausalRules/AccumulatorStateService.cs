/*
 * Keeps named decimal accumulators in the database, with one row per key within an entity, layout,
 * carrier or network scope. Each public method first finds the row through FindAsync, which picks
 * its query by the key's scope. A write creates the row through the matching scope factory when
 * none exists, otherwise changes the existing row, and saves at once. ResetForBoundaryAsync checks
 * the policy and boundary pair before it hands off to ResetAsync.
 */
using NorraTia.Application.Common;
using NorraTia.Application.Interfaces;
using NorraTia.Domain.Entities.RailCommand;
using NorraTia.Domain.Enums.RailCommand;
using Microsoft.EntityFrameworkCore;

namespace NorraTia.Infrastructure.Services.CausalRules;

/// <summary>
/// EF Core-backed implementation of <see cref="IAccumulatorStateService"/>. Resolves the
/// owning row per the scope composite key (entity, layout, carrier or network scope) and
/// creates it through the matching factory on first write.
/// </summary>
public class AccumulatorStateService : IAccumulatorStateService
{
    private readonly IApplicationDbContext _context;

    public AccumulatorStateService(IApplicationDbContext context)
    {
        _context = context;
    }

    public async Task<decimal> ReadAsync(AccumulatorKey key, CancellationToken ct = default)
    {
        var row = await FindAsync(key, ct);
        // A missing row reads as 0m, so a caller can't tell an absent accumulator from one holding
        // zero here; ExistsAsync is the way to tell them apart.
        return row?.Value ?? 0m;
    }

    public async Task<bool> ExistsAsync(AccumulatorKey key, CancellationToken ct = default)
    {
        return await FindAsync(key, ct) != null;
    }

    public async Task<decimal> SetAsync(
        AccumulatorKey key,
        decimal value,
        DateTime simTime,
        CancellationToken ct = default)
    {
        var row = await FindAsync(key, ct);
        if (row == null)
        {
            // On first write the given value becomes the row's starting value.
            row = Create(key, value, simTime);
            _context.AccumulatorStates.Add(row);
        }
        else
        {
            row.SetValue(value, simTime);
        }

        await _context.SaveChangesAsync(ct);
        // The value returned is the row's own Value after saving, so whatever SetValue or the
        // factory stored is what the caller sees.
        return row.Value;
    }

    public async Task<decimal> AddAsync(
        AccumulatorKey key,
        decimal delta,
        DateTime simTime,
        CancellationToken ct = default)
    {
        var row = await FindAsync(key, ct);
        if (row == null)
        {
            // With no row, the delta itself becomes the starting value. Adding 5 to a missing key
            // yields 5, the same as adding 5 to a stored 0.
            row = Create(key, delta, simTime);
            _context.AccumulatorStates.Add(row);
        }
        else
        {
            row.Add(delta, simTime);
        }

        await _context.SaveChangesAsync(ct);
        return row.Value;
    }

    public async Task<bool> ResetAsync(AccumulatorKey key, DateTime simTime, CancellationToken ct = default)
    {
        var row = await FindAsync(key, ct);
        if (row == null)
        {
            // An absent key is not created by a reset; the method reports false and saves nothing.
            return false;
        }

        row.Reset(simTime);
        await _context.SaveChangesAsync(ct);
        return true;
    }

    public async Task<bool> ResetForBoundaryAsync(
        AccumulatorKey key,
        AccumulatorResetPolicy policy,
        AccumulatorResetBoundary boundary,
        DateTime simTime,
        CancellationToken ct = default)
    {
        // A mismatched pair returns false before any database query is made.
        if (!PolicyMatchesBoundary(policy, boundary))
        {
            return false;
        }

        return await ResetAsync(key, simTime, ct);
    }

    /// <summary>
    /// Only PerLayout with Layout and PerCarrier with Carrier match. PerCarrier at a Layout
    /// boundary, or any other policy value, never resets.
    /// </summary>
    private static bool PolicyMatchesBoundary(AccumulatorResetPolicy policy, AccumulatorResetBoundary boundary)
        => (policy, boundary) switch
        {
            (AccumulatorResetPolicy.PerLayout, AccumulatorResetBoundary.Layout) => true,
            (AccumulatorResetPolicy.PerCarrier, AccumulatorResetBoundary.Carrier) => true,
            _ => false
        };

    /// <summary>
    /// Resolves the row for a composite key (one network-scoped row per key, one per
    /// (layout,key), one per (carrier,key), one per (entity,key)).
    /// </summary>
    private Task<AccumulatorState?> FindAsync(AccumulatorKey key, CancellationToken ct)
        => key.Scope switch
        {
            AccumulatorScope.Entity => _context.AccumulatorStates.FirstOrDefaultAsync(
                a => a.Scope == AccumulatorScope.Entity
                     && a.EntityType == key.EntityType
                     && a.EntityId == key.EntityId
                     && a.Key == key.Key, ct),
            AccumulatorScope.Layout => _context.AccumulatorStates.FirstOrDefaultAsync(
                a => a.Scope == AccumulatorScope.Layout
                     && a.LayoutId == key.LayoutId
                     && a.Key == key.Key, ct),
            AccumulatorScope.Carrier => _context.AccumulatorStates.FirstOrDefaultAsync(
                a => a.Scope == AccumulatorScope.Carrier
                     && a.CarrierId == key.CarrierId
                     && a.Key == key.Key, ct),
            _ => _context.AccumulatorStates.FirstOrDefaultAsync(
                a => a.Scope == AccumulatorScope.Network && a.Key == key.Key, ct)
        };

    /// <summary>
    /// Each scope needs its id on the key: Entity needs EntityType and EntityId, Layout needs
    /// LayoutId, and Carrier needs CarrierId. Calling .Value on a null id throws
    /// InvalidOperationException. Any scope other than these three falls through to a network row
    /// that is matched by Key alone, as FindAsync does.
    /// </summary>
    private static AccumulatorState Create(AccumulatorKey key, decimal value, DateTime simTime)
        => key.Scope switch
        {
            AccumulatorScope.Entity => AccumulatorState.CreateEntityScoped(key.Key, key.EntityType!, key.EntityId!.Value, value, simTime),
            AccumulatorScope.Layout => AccumulatorState.CreateLayoutScoped(key.Key, key.LayoutId!.Value, value, simTime),
            AccumulatorScope.Carrier => AccumulatorState.CreateCarrierScoped(key.Key, key.CarrierId!.Value, value, simTime),
            _ => AccumulatorState.CreateNetworkScoped(key.Key, value, simTime)
        };
}
