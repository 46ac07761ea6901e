/*
 * Reads and writes prototype equipment records and their alias records through the tenant EF Core
 * context, excluding any row whose DeletedAt is set. Equipment can be found by id, by reporting
 * mark and road number, by builder and works number, or indirectly through an alias row that
 * points to it. AddAsync, AddAliasAsync and UpdateAsync only stage changes in the shared context,
 * so callers must follow them with SaveChangesAsync. The id, mark-and-number and count queries
 * keep the context's global query filters, while the alias and builder lookups bypass them and
 * rely only on the DeletedAt check.
 */
using Microsoft.EntityFrameworkCore;
using NorraTia.Application.Services.PrototypeResearch;
using NorraTia.Domain.Entities;
using NorraTia.Infrastructure.Data;

namespace NorraTia.Infrastructure.Repositories
{
    public class PrototypeEquipmentRepository : IPrototypeEquipmentRepository
    {
        private readonly TenantDbContext _context;

        public PrototypeEquipmentRepository(TenantDbContext context)
        {
            _context = context;
        }

        public async Task<PrototypeEquipment?> GetByIdAsync(Guid id, CancellationToken cancellationToken = default)
        {
            // No IgnoreQueryFilters here, so any global filter on the context applies in addition
            // to the DeletedAt check.
            return await _context.Set<PrototypeEquipment>()
                .FirstOrDefaultAsync(p => p.Id == id && p.DeletedAt == null, cancellationToken);
        }

        public async Task<PrototypeEquipment?> FindByMarkAndNumberAsync(string reportingMark, string roadNumber, CancellationToken cancellationToken = default)
        {
            return await _context.Set<PrototypeEquipment>()
                .FirstOrDefaultAsync(p => p.ReportingMark == reportingMark && p.RoadNumber == roadNumber && p.DeletedAt == null, cancellationToken);
        }

        public async Task AddAsync(PrototypeEquipment equipment, CancellationToken cancellationToken = default)
        {
            // Only starts tracking the entity as Added; no row is written until SaveChangesAsync
            // runs on the same context.
            await _context.Set<PrototypeEquipment>().AddAsync(equipment, cancellationToken);
        }

        public Task UpdateAsync(PrototypeEquipment equipment, CancellationToken cancellationToken = default)
        {
            // Update marks the entity as Modified in the change tracker without touching the
            // database, which is why a completed task is returned.
            _context.Set<PrototypeEquipment>().Update(equipment);
            return Task.CompletedTask;
        }

        public async Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            // Writes every change staged by the add and update methods, equipment and aliases
            // alike, in one call.
            await _context.SaveChangesAsync(cancellationToken);
        }

        public async Task<int> GetCountByMarkAsync(string reportingMark, CancellationToken cancellationToken = default)
        {
            // Counts only exact reporting-mark matches that are not soft-deleted.
            return await _context.Set<PrototypeEquipment>()
                .CountAsync(p => p.ReportingMark == reportingMark && p.DeletedAt == null, cancellationToken);
        }

        public async Task<PrototypeEquipment?> FindByAliasAsync(string identificationSystem, string? reportingMark, string? roadNumber, string? globalIdentifier, CancellationToken cancellationToken = default)
        {
            // Global filters are bypassed, so the explicit DeletedAt check is the only exclusion
            // applied to aliases.
            var aliasQuery = _context.Set<PrototypeEquipmentAlias>()
                .IgnoreQueryFilters()
                .Where(a => a.DeletedAt == null && a.IdentificationSystem == identificationSystem);

            // The mark and number pair wins over the global identifier, and both parts must be
            // non-blank. With mark "ABC", a blank road number and global identifier "X", the
            // lookup falls through to matching "X".
            if (!string.IsNullOrWhiteSpace(reportingMark) && !string.IsNullOrWhiteSpace(roadNumber))
            {
                aliasQuery = aliasQuery.Where(a => a.ReportingMark == reportingMark && a.RoadNumber == roadNumber);
            }
            else if (!string.IsNullOrWhiteSpace(globalIdentifier))
            {
                aliasQuery = aliasQuery.Where(a => a.GlobalIdentifier == globalIdentifier);
            }
            else
            {
                // With no usable identifier, null is returned without querying the database.
                return null;
            }

            var alias = await aliasQuery.FirstOrDefaultAsync(cancellationToken);

            if (alias == null)
                return null;

            // Second query resolves the alias to its equipment. It still returns null if the
            // equipment is soft-deleted, even when the alias is live.
            return await _context.Set<PrototypeEquipment>()
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Id == alias.PrototypeEquipmentId && p.DeletedAt == null, cancellationToken);
        }

        public async Task<PrototypeEquipment?> FindByBuilderWorksAsync(string builder, string worksNumber, CancellationToken cancellationToken = default)
        {
            return await _context.Set<PrototypeEquipment>()
                .IgnoreQueryFilters()
                .FirstOrDefaultAsync(p => p.Builder == builder && p.BuilderWorksNumber == worksNumber && p.DeletedAt == null, cancellationToken);
        }

        public async Task AddAliasAsync(PrototypeEquipmentAlias alias, CancellationToken cancellationToken = default)
        {
            await _context.Set<PrototypeEquipmentAlias>().AddAsync(alias, cancellationToken);
        }

        public async Task<List<PrototypeEquipmentAlias>> GetAliasesAsync(Guid prototypeEquipmentId, CancellationToken cancellationToken = default)
        {
            // Returns an empty list rather than null when the equipment has no live aliases.
            return await _context.Set<PrototypeEquipmentAlias>()
                .IgnoreQueryFilters()
                .Where(a => a.PrototypeEquipmentId == prototypeEquipmentId && a.DeletedAt == null)
                .ToListAsync(cancellationToken);
        }
    }
}
