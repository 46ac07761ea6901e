/*
 * Publishes job progress updates as JSON messages to the "job-progress-notifications" topic. The
 * three typed publish methods all forward to PublishAsync. It opens a sender and serializes the
 * notification with camelCase names. It copies the notification's type, organization, creation
 * time and, when present, user id into application properties, then sends the message. Failures
 * are logged and swallowed, so callers never see a publishing error.
 */
using System.Text.Json;
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Service Bus implementation for publishing progress notifications to topics
/// </summary>
public class ServiceBusProgressNotificationService : IProgressNotificationService
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly ILogger<ServiceBusProgressNotificationService> _logger;
    private const string TopicName = "job-progress-notifications";

    public ServiceBusProgressNotificationService(
        ServiceBusClient serviceBusClient,
        ILogger<ServiceBusProgressNotificationService> logger)
    {
        _serviceBusClient = serviceBusClient;
        _logger = logger;
    }

    /// <summary>
    /// The typed overloads add nothing beyond the parameter type; each passes its notification
    /// straight to PublishAsync.
    /// </summary>
    public async Task PublishPhotoProgressAsync(PhotoProgressNotification notification, CancellationToken cancellationToken = default)
    {
        await PublishAsync(notification, cancellationToken);
    }

    public async Task PublishBatchProgressAsync(BatchProgressNotification notification, CancellationToken cancellationToken = default)
    {
        await PublishAsync(notification, cancellationToken);
    }

    public async Task PublishJobProgressAsync(JobProgressNotification notification, CancellationToken cancellationToken = default)
    {
        await PublishAsync(notification, cancellationToken);
    }

    public async Task PublishAsync(ProgressNotificationMessage notification, CancellationToken cancellationToken = default)
    {
        try
        {
            // A new sender is created and disposed for every notification.
            await using var sender = _serviceBusClient.CreateSender(TopicName);

            // The options are rebuilt on each call; camelCase naming means consumers see, for
            // example, organizationId rather than OrganizationId.
            var json = JsonSerializer.Serialize(notification, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            });

            // Each message gets a fresh GUID as its MessageId. Subject and the NotificationType
            // property both carry the notification type, and CreatedAt uses the round-trip "O"
            // format so that it parses back exactly.
            var serviceBusMessage = new ServiceBusMessage(json)
            {
                MessageId = Guid.NewGuid().ToString(),
                ContentType = "application/json",
                Subject = notification.NotificationType,
                ApplicationProperties =
                {
                    { "NotificationType", notification.NotificationType },
                    { "OrganizationId", notification.OrganizationId.ToString() },
                    { "CreatedAt", notification.CreatedAt.ToString("O") }
                }
            };

            // Add user-specific routing if available
            if (notification.UserId.HasValue)
            {
                // The UserId key is added only when a user is set, so messages without a user
                // carry no UserId property at all.
                serviceBusMessage.ApplicationProperties.Add("UserId", notification.UserId.Value.ToString());
            }

            await sender.SendMessageAsync(serviceBusMessage, cancellationToken);

            _logger.LogDebug(
                "Published {NotificationType} notification to Service Bus - OrgId: {OrgId}, MessageId: {MessageId}",
                notification.NotificationType, notification.OrganizationId, serviceBusMessage.MessageId);
        }
        catch (Exception ex)
        {
            // Cancellation also ends up here, so a cancelled publish is logged as an error rather
            // than thrown.
            _logger.LogError(ex,
                "Failed to publish {NotificationType} progress notification to Service Bus - OrgId: {OrgId}",
                notification.NotificationType, notification.OrganizationId);
            // Don't throw - progress notifications shouldn't fail the main operation
        }
    }
}
