/*
 * Reports whether Azure Service Bus can be reached. A missing ServiceBus connection string returns
 * Unhealthy without any network call. Otherwise a new administration client built from that string
 * lists queues; a finished listing returns Healthy with a small sample of queue names, and any
 * exception returns Unhealthy carrying its message.
 */
using System.Diagnostics.CodeAnalysis;
using Azure.Messaging.ServiceBus;
using Azure.Messaging.ServiceBus.Administration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Logging;

namespace NorraTia.Infrastructure.Health;

/// <summary>
/// Health check for Azure Service Bus connectivity
/// </summary>
[ExcludeFromCodeCoverage]
public class ServiceBusHealthCheck : IHealthCheck
{
    private readonly ServiceBusClient _serviceBusClient;
    private readonly IConfiguration _configuration;
    private readonly ILogger<ServiceBusHealthCheck> _logger;

    public ServiceBusHealthCheck(
        ServiceBusClient serviceBusClient,
        IConfiguration configuration,
        ILogger<ServiceBusHealthCheck> logger)
    {
        _serviceBusClient = serviceBusClient;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(
        HealthCheckContext context,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var connectionString = _configuration.GetConnectionString("ServiceBus");
            if (string.IsNullOrEmpty(connectionString))
            {
                return HealthCheckResult.Unhealthy(
                    "Service Bus connection string not configured",
                    data: new Dictionary<string, object> { ["error"] = "ConnectionStrings:ServiceBus is missing" });
            }

            // Create admin client to check connectivity
            var adminClient = new ServiceBusAdministrationClient(connectionString);

            // Get queues to verify connectivity - iterate through first pageful
            var queues = new List<string>();
            // Listing queues is the connectivity probe; stopping at 10 names bounds the time, so
            // queueCount never exceeds 10 even when more queues exist.
            await foreach (var queue in adminClient.GetQueuesAsync(cancellationToken))
            {
                queues.Add(queue.Name);
                if (queues.Count >= 10) break; // Limit to avoid long enumeration
            }

            // The data shows at most five names, with "..." appended when more were read: 7 queues
            // gives five names followed by "..." and queueCount 7.
            return HealthCheckResult.Healthy(
                "Service Bus connection successful",
                data: new Dictionary<string, object>
                {
                    ["queueCount"] = queues.Count,
                    ["queues"] = string.Join(", ", queues.Take(5)) + (queues.Count > 5 ? "..." : "")
                });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Service Bus health check failed");
            // Exceptions from creating the client or enumerating queues, including cancellation,
            // end up here and are logged before the Unhealthy result is returned.
            return HealthCheckResult.Unhealthy(
                "Service Bus connection failed",
                ex,
                new Dictionary<string, object> { ["error"] = ex.Message });
        }
    }
}
