using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for Azure Service Bus queue administration and monitoring.
/// Task #384 - Queue administration dashboard.
/// </summary>
public interface IServiceBusAdminService
{
    /// <summary>
    /// Get list of all queues in the Service Bus namespace.
    /// </summary>
    Task<IReadOnlyList<QueueInfo>> GetQueuesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Get runtime info for a specific queue.
    /// </summary>
    Task<QueueRuntimeInfo> GetQueueRuntimeInfoAsync(string queueName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Get messages from a queue's dead letter queue (DLQ).
    /// </summary>
    Task<IReadOnlyList<DeadLetterMessage>> GetDeadLetterMessagesAsync(
        string queueName,
        int maxMessages = 10,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Resubmit a message from the dead letter queue back to the main queue.
    /// </summary>
    Task<bool> ResubmitDeadLetterMessageAsync(
        string queueName,
        long sequenceNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Purge all messages from a queue's dead letter queue.
    /// </summary>
    Task<int> PurgeDeadLetterQueueAsync(string queueName, CancellationToken cancellationToken = default);

    /// <summary>
    /// Check if Service Bus is configured and available.
    /// </summary>
    Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default);
}
