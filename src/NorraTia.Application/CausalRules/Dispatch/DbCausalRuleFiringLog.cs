using NorraTia.Application.Common;
using NorraTia.Domain.Entities.RailCommand;

namespace NorraTia.Application.CausalRules.Dispatch;
/// <summary>
/// Production <see cref="ICausalRuleFiringLog"/> — persists every firing as an
/// append-only row in <c>CausalRuleFiringLog</c> via <see cref="IApplicationDbContext"/>.
/// One round-trip per firing keeps the decision's replay record durable even if a
/// bridge dispatch later throws.
/// </summary>
public sealed class DbCausalRuleFiringLog : ICausalRuleFiringLog
{
    private readonly IApplicationDbContext _db;

    public DbCausalRuleFiringLog(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task AppendAsync(CausalRuleFiring firing, CancellationToken ct = default)
    {
        // Each firing is saved on its own, in one SaveChanges call per append, so the firing is
        // stored before the orchestrator continues.
        _db.CausalRuleFiringLog.Add(firing);
        // SaveChangesAsync also flushes any other changes tracked on the same context at this
        // point.
        await _db.SaveChangesAsync(ct);
    }
}
