/*
 * Lets administrators inspect and repair Service Bus queues. It checks connectivity, lists queues
 * with their message counts and settings, reads one queue's runtime counters, and peeks at,
 * resubmits or purges dead-letter messages. Queue metadata goes through an administration client
 * that is built lazily from the "ServiceBus" connection string and cached in _adminClient. Message
 * operations instead go through the injected ServiceBusClient on the "<queue>/$deadletterqueue"
 * path. Most methods catch exceptions, log them and return a neutral value (false, null, an empty
 * or partial list, or the count so far) rather than throwing.
 */
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service Bus administration service for dead-letter queue management and queue monitoring
/// </summary>
public class ServiceBusAdminService : IServiceBusAdminService
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ServiceBusAdminService> _logger;
    /// <summary>
    /// Created on first use by GetAdminClient and reused afterwards; it stays null while no
    /// connection string is configured, so every call repeats the configuration lookup.
    /// </summary>
    private ServiceBusAdministrationClient? _adminClient;

    public ServiceBusAdminService(
        ServiceBusClient serviceBusClient,
        IConfiguration configuration,
        ILogger<ServiceBusAdminService> logger)
    {
        _serviceBusClient = serviceBusClient;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Returns the cached admin client or builds it on first use; returns null with a warning when
    /// the connection string is null or empty, and every caller treats null as "Service Bus not
    /// available".
    /// </summary>
    private ServiceBusAdministrationClient? GetAdminClient()
    {
        if (_adminClient != null)
            return _adminClient;

        // Read from the ConnectionStrings configuration section under the name "ServiceBus".
        var connectionString = _configuration.GetConnectionString("ServiceBus");
        if (string.IsNullOrEmpty(connectionString))
        {
            _logger.LogWarning("Service Bus connection string not configured");
            return null;
        }

        _adminClient = new ServiceBusAdministrationClient(connectionString);
        return _adminClient;
    }

    /// <summary>
    /// Reports whether the administration endpoint answers: a missing connection string or any
    /// exception from listing gives false.
    /// </summary>
    public async Task<bool> IsAvailableAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var adminClient = GetAdminClient();
            if (adminClient == null) return false;

            // Try to list queues as a health check
            await foreach (var _ in adminClient.GetQueuesAsync(cancellationToken))
            {
                // Stops after the first queue, because only the success of the listing call
                // matters, not its contents.
                return true; // If we can iterate queues, the connection works
            }
            // An empty namespace still counts as reachable, since the listing completed without
            // throwing.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Service Bus not available");
            return false;
        }
    }

    private static readonly string[] KnownQueues = new[]
    {
        "batch-catalog-processing-queue",
        "photo-processing-queue",
        "video-processing-queue",
        "wishlist-csv-import",
        "blog-post-published",
        "progress-notifications"
    };

    /// <summary>
    /// Builds one QueueInfo per queue in the namespace by combining static settings from the
    /// listing with counters from a separate runtime-properties request per queue, so N queues cost
    /// N+1 requests.
    /// </summary>
    public async Task<IReadOnlyList<QueueInfo>> GetQueuesAsync(CancellationToken cancellationToken = default)
    {
        var queues = new List<QueueInfo>();

        try
        {
            var adminClient = GetAdminClient();
            if (adminClient == null)
                return queues;

            // List all queues
            await foreach (var queueProperties in adminClient.GetQueuesAsync(cancellationToken))
            {
                // A failure on one queue is isolated here: that queue still appears with only Name
                // and Status "Error" set, and the listing continues with the next queue.
                try
                {
                    // Get runtime properties (message counts)
                    var runtimeProps = await adminClient.GetQueueRuntimePropertiesAsync(queueProperties.Name, cancellationToken);

                    queues.Add(new QueueInfo
                    {
                        Name = queueProperties.Name,
                        Status = queueProperties.Status.ToString(),
                        ActiveMessageCount = runtimeProps.Value.ActiveMessageCount,
                        DeadLetterMessageCount = runtimeProps.Value.DeadLetterMessageCount,
                        ScheduledMessageCount = runtimeProps.Value.ScheduledMessageCount,
                        TransferMessageCount = runtimeProps.Value.TransferMessageCount,
                        SizeInBytes = runtimeProps.Value.SizeInBytes,
                        AccessedAt = runtimeProps.Value.AccessedAt,
                        CreatedAt = runtimeProps.Value.CreatedAt,
                        UpdatedAt = runtimeProps.Value.UpdatedAt,
                        DefaultMessageTimeToLive = queueProperties.DefaultMessageTimeToLive,
                        LockDuration = queueProperties.LockDuration,
                        MaxDeliveryCount = queueProperties.MaxDeliveryCount,
                        RequiresSession = queueProperties.RequiresSession,
                        DeadLetteringOnMessageExpiration = queueProperties.DeadLetteringOnMessageExpiration
                    });
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to get runtime properties for queue {QueueName}", queueProperties.Name);
                    queues.Add(new QueueInfo
                    {
                        Name = queueProperties.Name,
                        Status = "Error"
                    });
                }
            }

            _logger.LogInformation("Retrieved {Count} queues from Service Bus", queues.Count);
        }
        catch (Exception ex)
        {
            // If the listing itself fails, the queues gathered so far are returned instead of an
            // exception.
            _logger.LogError(ex, "Failed to get queues from Service Bus");
        }

        return queues;
    }

    /// <summary>
    /// Returns the counters for one queue, including TransferDeadLetterMessageCount, which
    /// GetQueuesAsync omits. Null means either no connection string or a failed request, such as
    /// one for a queue that does not exist, and callers cannot tell these cases apart.
    /// </summary>
    public async Task<QueueRuntimeInfo?> GetQueueRuntimeInfoAsync(string queueName, CancellationToken cancellationToken = default)
    {
        try
        {
            var adminClient = GetAdminClient();
            if (adminClient == null)
                return null;

            var response = await adminClient.GetQueueRuntimePropertiesAsync(queueName, cancellationToken);

            return new QueueRuntimeInfo
            {
                Name = response.Value.Name,
                ActiveMessageCount = response.Value.ActiveMessageCount,
                DeadLetterMessageCount = response.Value.DeadLetterMessageCount,
                ScheduledMessageCount = response.Value.ScheduledMessageCount,
                TransferMessageCount = response.Value.TransferMessageCount,
                TransferDeadLetterMessageCount = response.Value.TransferDeadLetterMessageCount,
                SizeInBytes = response.Value.SizeInBytes,
                AccessedAt = response.Value.AccessedAt,
                CreatedAt = response.Value.CreatedAt,
                UpdatedAt = response.Value.UpdatedAt
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get runtime info for queue {QueueName}", queueName);
            return null;
        }
    }

    /// <summary>
    /// Reads up to maxMessages dead-letter messages by peeking, which neither locks nor removes
    /// them; each call uses a new receiver, so repeated calls show the same messages from the start
    /// of the dead-letter queue.
    /// </summary>
    public async Task<IReadOnlyList<DeadLetterMessage>> GetDeadLetterMessagesAsync(
        string queueName,
        int maxMessages = 10,
        CancellationToken cancellationToken = default)
    {
        var messages = new List<DeadLetterMessage>();

        try
        {
            // Dead-letter queue is accessed via the queue path + "/$deadletterqueue"
            var dlqPath = $"{queueName}/$deadletterqueue";
            // The receiver is created per call and disposed when the method returns.
            await using var receiver = _serviceBusClient.CreateReceiver(dlqPath);

            // Peek messages without removing them
            var receivedMessages = await receiver.PeekMessagesAsync(maxMessages, fromSequenceNumber: null, cancellationToken: cancellationToken);

            foreach (var message in receivedMessages)
            {
                // Body.ToString() decodes the payload bytes as UTF-8 text, and the application
                // properties are copied into a new dictionary.
                messages.Add(new DeadLetterMessage
                {
                    SequenceNumber = message.SequenceNumber,
                    MessageId = message.MessageId,
                    CorrelationId = message.CorrelationId,
                    Subject = message.Subject,
                    ContentType = message.ContentType,
                    Body = message.Body.ToString(),
                    DeadLetterReason = message.DeadLetterReason,
                    DeadLetterErrorDescription = message.DeadLetterErrorDescription,
                    DeliveryCount = message.DeliveryCount,
                    EnqueuedTime = message.EnqueuedTime,
                    ExpiresAt = message.ExpiresAt,
                    ApplicationProperties = new Dictionary<string, object>(message.ApplicationProperties)
                });
            }

            _logger.LogInformation("Retrieved {Count} dead-letter messages from {Queue}", messages.Count, queueName);
        }
        catch (Exception ex)
        {
            // On failure, the messages gathered so far (often none) are returned and the error is
            // only logged.
            _logger.LogError(ex, "Failed to get dead-letter messages from {Queue}", queueName);
        }

        return messages;
    }

    /// <summary>
    /// Receives from the dead-letter queue until the requested sequence number is found; messages
    /// received on the way are abandoned and stay in the dead-letter queue.
    /// </summary>
    public async Task<bool> ResubmitDeadLetterMessageAsync(
        string queueName,
        long sequenceNumber,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var dlqPath = $"{queueName}/$deadletterqueue";
            await using var receiver = _serviceBusClient.CreateReceiver(dlqPath);
            await using var sender = _serviceBusClient.CreateSender(queueName);

            // Receive until the requested sequence number is found; other messages stay locked
            // meanwhile so they are not received again, and are then abandoned.
            ServiceBusReceivedMessage? message = null;
            // Skipped messages stay locked until the search ends; abandoning them inside the loop
            // would let the next receive return them again, so the search could cycle over the
            // same messages.
            var skipped = new List<ServiceBusReceivedMessage>();
            // Ends when the target is found or a receive returns nothing within 5 seconds. For
            // example, with the target behind 150 other messages, the first batch adds up to 100
            // messages to skipped, the second batch holds the target, and the loop stops after
            // that batch.
            while (message == null)
            {
                var batch = await receiver.ReceiveMessagesAsync(
                    maxMessages: 100,
                    maxWaitTime: TimeSpan.FromSeconds(5),
                    cancellationToken: cancellationToken);

                if (batch.Count == 0)
                    break;

                foreach (var received in batch)
                {
                    // The message == null check also sends every message that follows the target
                    // in the same batch to skipped, so all of them are released below.
                    if (message == null && received.SequenceNumber == sequenceNumber)
                        message = received;
                    else
                        skipped.Add(received);
                }
            }

            // Abandoning releases the locks, so the skipped messages become receivable again in
            // the dead-letter queue.
            foreach (var received in skipped)
            {
                await receiver.AbandonMessageAsync(received, cancellationToken: cancellationToken);
            }

            // A sequence number that is absent, or that is held under another receiver's lock,
            // ends here with false.
            if (message == null)
            {
                _logger.LogWarning("Dead-letter message {SequenceNumber} not found in {Queue}", sequenceNumber, queueName);
                return false;
            }

            // Create a new message to send to the original queue
            var resubmittedMessage = new ServiceBusMessage(message.Body)
            {
                ContentType = message.ContentType,
                CorrelationId = message.CorrelationId,
                Subject = message.Subject,
                MessageId = Guid.NewGuid().ToString() // New message ID for tracking
            };

            // Copy application properties
            foreach (var prop in message.ApplicationProperties)
            {
                // Existing properties are copied first, so the three metadata keys below overwrite
                // any keys of the same name from the original message.
                resubmittedMessage.ApplicationProperties[prop.Key] = prop.Value;
            }

            // Add resubmission metadata
            resubmittedMessage.ApplicationProperties["ResubmittedFromDeadLetter"] = true;
            // Keeps the dead-letter sequence number, because the resent message gets a new
            // sequence number and a new MessageId.
            resubmittedMessage.ApplicationProperties["OriginalSequenceNumber"] = sequenceNumber;
            // The send below runs before the Complete, so if sending fails the original stays in
            // the dead-letter queue instead of being removed.
            resubmittedMessage.ApplicationProperties["ResubmittedAt"] = DateTimeOffset.UtcNow;

            // Send to original queue
            await sender.SendMessageAsync(resubmittedMessage, cancellationToken);

            // Complete (remove) from dead-letter queue
            await receiver.CompleteMessageAsync(message, cancellationToken);

            _logger.LogInformation(
                "Resubmitted dead-letter message {SequenceNumber} to {Queue}",
                sequenceNumber, queueName);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to resubmit dead-letter message {SequenceNumber} from {Queue}",
                sequenceNumber, queueName);
            return false;
        }
    }

    /// <summary>
    /// Completes dead-letter messages in batches of up to 100 until a receive returns nothing
    /// within 5 seconds or cancellation is requested. For example, 250 messages give batches of
    /// 100, 100 and 50, then an empty receive, and the method returns 250.
    /// </summary>
    public async Task<int> PurgeDeadLetterQueueAsync(string queueName, CancellationToken cancellationToken = default)
    {
        var purgedCount = 0;

        try
        {
            var dlqPath = $"{queueName}/$deadletterqueue";
            await using var receiver = _serviceBusClient.CreateReceiver(dlqPath);

            // Receive and complete all messages in batches
            while (!cancellationToken.IsCancellationRequested)
            {
                var messages = await receiver.ReceiveMessagesAsync(
                    maxMessages: 100,
                    maxWaitTime: TimeSpan.FromSeconds(5),
                    cancellationToken: cancellationToken);

                if (messages.Count == 0)
                    break;

                foreach (var message in messages)
                {
                    // Messages are completed one request at a time, and purgedCount counts only
                    // completions that succeeded.
                    await receiver.CompleteMessageAsync(message, cancellationToken);
                    purgedCount++;
                }
            }

            _logger.LogInformation("Purged {Count} dead-letter messages from {Queue}", purgedCount, queueName);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to purge dead-letter queue for {Queue}", queueName);
        }

        // After an error, including cancellation thrown by the receive call, the number of
        // messages already completed is still returned, so a partial purge reports its partial
        // total.
        return purgedCount;
    }
}
