/*
 * Sends photo-analysis requests to a Service Bus queue so that photos can be processed outside the
 * request. Both methods build the same JSON message, with the photo id, organization id, enqueue
 * time and priority. They also copy the ids and time into application properties as strings. Each
 * call opens its own sender on the one fixed queue and disposes it in a finally block. The single
 * method sends one message. The batch method collects messages and sends them in groups, logging
 * and skipping photos whose message cannot be prepared.
 */
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using System.Text.Json;

namespace NorraTia.Infrastructure.Services;

public class PhotoProcessingQueueService : IPhotoProcessingQueueService
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly ILogger<PhotoProcessingQueueService> _logger;
    /// <summary>
    /// Both methods use this one queue, so producers and any consumer must agree on this name.
    /// </summary>
    private const string QueueName = "photo-processing-queue";

    public PhotoProcessingQueueService(
        ServiceBusClient serviceBusClient,
        ILogger<PhotoProcessingQueueService> logger)
    {
        _serviceBusClient = serviceBusClient;
        _logger = logger;
    }

    /// <summary>
    /// Sends one message per call. Any send failure propagates to the caller, after the sender is
    /// disposed.
    /// </summary>
    public async Task QueuePhotoForProcessingAsync(
        Guid photoId,
        Guid organizationId,
        CancellationToken cancellationToken = default,
        int priority = 5)
    {
        // A new sender is created for each call rather than kept in a field, and the finally block
        // always disposes it.
        var sender = _serviceBusClient.CreateSender(QueueName);

        try
        {
            // Priority appears only in the JSON body, so any ordering by priority is up to the
            // consumer.
            var message = new ServiceBusMessage(JsonSerializer.Serialize(new
            {
                PhotoId = photoId,
                OrganizationId = organizationId,
                EnqueuedAt = DateTime.UtcNow,
                Priority = priority
            }))
            {
                // A fresh GUID per message means queuing the same photo twice produces two
                // distinct messages.
                MessageId = Guid.NewGuid().ToString(),
                ContentType = "application/json",
                Subject = "PhotoAnalysis",
                ApplicationProperties =
                {
                    { "PhotoId", photoId.ToString() },
                    { "OrganizationId", organizationId.ToString() },
                    { "EnqueuedAt", DateTime.UtcNow.ToString("O") }
                }
            };

            await sender.SendMessageAsync(message, cancellationToken);
            _logger.LogDebug("Queued photo {PhotoId} for processing", photoId);
        }
        finally
        {
            if (sender != null)
                await sender.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns how many messages were actually sent, counted after each successful send, not how
    /// many photos were passed in.
    /// </summary>
    public async Task<int> QueuePhotosForProcessingAsync(
        IEnumerable<PhotoQueueItem> photos,
        CancellationToken cancellationToken = default)
    {
        var sender = _serviceBusClient.CreateSender(QueueName);
        try
        {
            var messages = new List<ServiceBusMessage>();
            var enqueuedCount = 0;

            // The enumerable is read once, in order, and messages build up in a list until it
            // reaches 100.
            foreach (var photo in photos)
            {
                try
                {
                    var message = new ServiceBusMessage(JsonSerializer.Serialize(new
                    {
                        PhotoId = photo.PhotoId,
                        OrganizationId = photo.OrganizationId,
                        EnqueuedAt = DateTime.UtcNow,
                        Priority = photo.Priority
                    }))
                    {
                        MessageId = Guid.NewGuid().ToString(),
                        ContentType = "application/json",
                        Subject = "PhotoAnalysis",
                        ApplicationProperties =
                        {
                            { "PhotoId", photo.PhotoId.ToString() },
                            { "OrganizationId", photo.OrganizationId.ToString() },
                            { "EnqueuedAt", DateTime.UtcNow.ToString("O") }
                        }
                    };

                    messages.Add(message);

                    // Send in batches of 100
                    if (messages.Count >= 100)
                    {
                        // This send sits inside the per-photo try. If it throws, the list is not
                        // cleared and the count is not raised, so those messages stay pending for
                        // the next send.
                        await sender.SendMessagesAsync(messages, cancellationToken);
                        enqueuedCount += messages.Count;
                        messages.Clear();
                    }
                }
                catch (Exception ex)
                {
                    // The photo is skipped and the loop goes on, so one bad item does not stop the
                    // rest of the batch.
                    _logger.LogError(ex, "Failed to prepare message for photo {PhotoId}", photo.PhotoId);
                }
            }

            // Send remaining messages
            if (messages.Count > 0)
            {
                // Flushes the tail. For example, 250 photos give sends of 100, 100 and 50, and the
                // method returns 250.
                await sender.SendMessagesAsync(messages, cancellationToken);
                enqueuedCount += messages.Count;
            }

            _logger.LogInformation("Queued {Count} photos for processing", enqueuedCount);
            return enqueuedCount;
        }
        finally
        {
            if (sender != null)
                await sender.DisposeAsync();
        }
    }
}
