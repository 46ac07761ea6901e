using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Service for Azure Service Bus queue administration and monitoring.
/// Queue administration dashboard.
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

/// <summary>
/// A queue with its settings and message counts; Status is "Error" when its counts could not be read.
/// </summary>
public class QueueInfo
{
    public string Name { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public long ActiveMessageCount { get; set; }
    public long DeadLetterMessageCount { get; set; }
    public long ScheduledMessageCount { get; set; }
    public long TransferMessageCount { get; set; }
    public long SizeInBytes { get; set; }
    public DateTimeOffset AccessedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
    public TimeSpan DefaultMessageTimeToLive { get; set; }
    public TimeSpan LockDuration { get; set; }
    public int MaxDeliveryCount { get; set; }
    public bool RequiresSession { get; set; }
    public bool DeadLetteringOnMessageExpiration { get; set; }
}

/// <summary>
/// A queue's live message counts.
/// </summary>
public class QueueRuntimeInfo
{
    public string Name { get; set; } = string.Empty;
    public long ActiveMessageCount { get; set; }
    public long DeadLetterMessageCount { get; set; }
    public long ScheduledMessageCount { get; set; }
    public long TransferMessageCount { get; set; }
    public long TransferDeadLetterMessageCount { get; set; }
    public long SizeInBytes { get; set; }
    public DateTimeOffset AccessedAt { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public DateTimeOffset UpdatedAt { get; set; }
}

/// <summary>
/// A message in a queue's dead-letter subqueue, with why it landed there.
/// </summary>
public class DeadLetterMessage
{
    public long SequenceNumber { get; set; }
    public string? MessageId { get; set; }
    public string? CorrelationId { get; set; }
    public string? Subject { get; set; }
    public string? ContentType { get; set; }
    public string Body { get; set; } = string.Empty;
    public string? DeadLetterReason { get; set; }
    public string? DeadLetterErrorDescription { get; set; }
    public int DeliveryCount { get; set; }
    public DateTimeOffset EnqueuedTime { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public Dictionary<string, object> ApplicationProperties { get; set; } = new();
}
