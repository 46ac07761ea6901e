using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorraTia.Application.Services;
using NorraTia.SharedKernel;

namespace NorraTia.Infrastructure.Data;

/// <summary>
/// No-op <see cref="IDomainEventService"/> for the headless DI constructor. DDD entity events accumulate
/// on <see cref="BaseEntity.DomainEvents"/> but do not flush to <c>OutboxMessages</c> on
/// <see cref="TenantDbContext.SaveChangesAsync"/> in headless mode.
/// </summary>
internal sealed class NullDomainEventService : IDomainEventService
{
    /// <summary>
    /// Finishes immediately. The event is neither delivered nor stored anywhere.
    /// </summary>
    public Task PublishAsync(IDomainEvent domainEvent, CancellationToken cancellationToken = default)
        => Task.CompletedTask;

    /// <summary>
    /// Finishes immediately for any sequence, including an empty one. The events are not enumerated
    /// and none of them are kept.
    /// </summary>
    public Task PublishAsync(IEnumerable<IDomainEvent> domainEvents, CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
