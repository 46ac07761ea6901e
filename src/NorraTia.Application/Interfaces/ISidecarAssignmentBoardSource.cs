/*
 * Declares an async source that returns a read-only list of virtual address bindings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface ISidecarAssignmentBoardSource
{
    Task<IReadOnlyList<VirtualAddressBinding>> GetBindingsAsync(CancellationToken cancellationToken = default);
}
