using NorraTia.Infrastructure.Data;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Repositories;

/// <summary>
/// Repository with only the common operations, for entity sets that need no queries of their own.
/// </summary>
public class GenericRepository<TEntity> : BaseRepository<TEntity> where TEntity : BaseEntity
{
    public GenericRepository(TenantDbContext context) : base(context)
    {
    }
}
