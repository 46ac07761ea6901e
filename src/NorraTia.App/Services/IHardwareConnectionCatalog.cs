/*
 * Create, read, update and delete for a layout's hardware connections: list and create take the
 * layout id, while update and delete address one connection by its own id.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

public interface IHardwareConnectionCatalog
{
    Task<System.Collections.Generic.IReadOnlyList<HardwareConnection>> ListAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Create and update take the same HardwareConnectionEdit payload.
    /// </summary>
    Task<HardwareWriteResult> CreateAsync(Guid layoutId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default);
    Task<HardwareWriteResult> UpdateAsync(Guid connectionId, HardwareConnectionEdit edit, CancellationToken cancellationToken = default);
    Task<HardwareWriteResult> DeleteAsync(Guid connectionId, CancellationToken cancellationToken = default);
}
