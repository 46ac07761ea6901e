/*
 * Declares async resolution of a runtime authority from a layout id that may be null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

public interface IRuntimeAuthorityResolver
{
    Task<RuntimeAuthority> ResolveAsync(Guid? layoutId, CancellationToken cancellationToken = default);
}
