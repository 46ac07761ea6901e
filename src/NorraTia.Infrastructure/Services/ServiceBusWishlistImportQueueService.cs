/*
 * Queues a wishlist CSV import on the "wishlist-csv-import" queue and returns a newly generated
 * job id. The whole CSV text travels inside the JSON message body. The job id also serves as the
 * Service Bus MessageId and as an application property, so a consumer can link the message, its
 * logs and the id returned to the caller. Unlike the progress publisher, this service logs
 * failures and then rethrows them.
 */
using System.Text.Json;
using Azure.Messaging.ServiceBus;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Notifications;

namespace NorraTia.Infrastructure.Services;

/// <summary>
/// Azure Service Bus implementation of wishlist import queue service.
/// Dispatches CSV import work to Azure Service Bus queues for reliable background processing.
/// </summary>
public class ServiceBusWishlistImportQueueService : IWishlistImportQueueService
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly ILogger<ServiceBusWishlistImportQueueService> _logger;
    private const string QueueName = "wishlist-csv-import";

    public ServiceBusWishlistImportQueueService(
        ServiceBusClient serviceBusClient,
        ILogger<ServiceBusWishlistImportQueueService> logger)
    {
        _serviceBusClient = serviceBusClient;
        _logger = logger;
    }

    public async Task<Guid> QueueCsvImportAsync(
        Guid organizationId,
        Guid userId,
        string csvContent,
        CancellationToken cancellationToken = default)
    {
        // The id is generated before sending so it can serve as the MessageId and as the return
        // value; if the send fails, the id is dropped along with the exception.
        var importJobId = Guid.NewGuid();

        try
        {
            await using var sender = _serviceBusClient.CreateSender(QueueName);

            // CsvContent is embedded whole, so the serialized message must fit within the queue's
            // maximum message size or the send throws.
            var message = new WishlistCsvImportMessage
            {
                ImportJobId = importJobId,
                OrganizationId = organizationId,
                UserId = userId,
                CsvContent = csvContent,
                QueuedAt = DateTime.UtcNow
            };

            var json = JsonSerializer.Serialize(message, new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                WriteIndented = false
            });

            // ImportJobId, OrganizationId, UserId and QueuedAt are repeated as application
            // properties so they can be read without deserializing the body; QueuedAt uses the
            // round-trip "O" format, which ends in Z for this UTC time.
            var serviceBusMessage = new ServiceBusMessage(json)
            {
                MessageId = importJobId.ToString(),
                ContentType = "application/json",
                Subject = "WishlistCsvImport",
                ApplicationProperties =
                {
                    { "ImportJobId", importJobId.ToString() },
                    { "OrganizationId", organizationId.ToString() },
                    { "UserId", userId.ToString() },
                    { "QueuedAt", message.QueuedAt.ToString("O") }
                }
            };

            await sender.SendMessageAsync(serviceBusMessage, cancellationToken);

            _logger.LogInformation(
                "Queued wishlist CSV import job {ImportJobId} for organization {OrganizationId}",
                importJobId, organizationId);

            return importJobId;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Failed to queue wishlist CSV import for organization {OrganizationId}",
                organizationId);
            // Rethrowing keeps the caller from handing out a job id for an import that was never
            // queued.
            throw;
        }
    }
}
