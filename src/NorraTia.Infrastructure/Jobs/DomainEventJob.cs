/*
 * Turns a stored domain event envelope back into a typed event and passes it to a dispatcher
 * resolved from a fresh DI scope. ProcessAsync resolves the CLR type named in EventType,
 * deserializes the JSON payload into that type, and dispatches only if both steps succeed. When
 * either step fails it logs a warning and returns without throwing. Payloads must have been
 * written with naming that matches the serializer options, which default to camelCase.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NorraTia.SharedKernel;
using NorraTia.SharedKernel.Events;
using System.Text.Json;

namespace NorraTia.Infrastructure.Jobs;

/// <summary>
/// Processes domain event envelopes.
/// Reconstructs the actual domain event from the envelope and dispatches it via <see cref="IDomainEventDispatcher"/>.
/// </summary>
public sealed class DomainEventJob
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<DomainEventJob> _logger;
    private readonly JsonSerializerOptions _serializerOptions;

    public DomainEventJob(
        IServiceProvider serviceProvider,
        ILogger<DomainEventJob> logger,
        JsonSerializerOptions? serializerOptions = null)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
        _serializerOptions = serializerOptions ?? new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = false
        };
    }

    /// <summary>
    /// Processes a single domain event envelope by reconstructing it and dispatching via the domain event dispatcher.
    /// </summary>
    public async Task ProcessAsync(DomainEventEnvelope envelope, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(envelope);

        _logger.LogInformation(
            "Processing domain event envelope {EventId} ({EventType})",
            envelope.EventId, envelope.EventType);

        // Type.GetType returns null here rather than throwing for an unknown name, and a name that
        // is not assembly-qualified is looked up only in the calling assembly and the core
        // library.
        var eventType = Type.GetType(envelope.EventType);
        if (eventType is null)
        {
            _logger.LogWarning(
                "Unable to resolve domain event type {EventType} for envelope {EventId}",
                envelope.EventType, envelope.EventId);
            return;
        }

        // The 'as' cast also gives null when the payload is JSON null or the type does not
        // implement IDomainEvent, so both cases take this warning path; malformed JSON throws from
        // Deserialize and is not caught.
        var domainEvent = JsonSerializer.Deserialize(envelope.Payload, eventType, _serializerOptions) as IDomainEvent;
        if (domainEvent is null)
        {
            _logger.LogWarning(
                "Failed to deserialize domain event payload for envelope {EventId}",
                envelope.EventId);
            return;
        }

        // A scope per call limits scoped dependencies of the dispatcher to this one event; it is
        // disposed once dispatch finishes.
        using var scope = _serviceProvider.CreateScope();
        var dispatcher = scope.ServiceProvider.GetRequiredService<IDomainEventDispatcher>();
        await dispatcher.DispatchAsync(domainEvent, cancellationToken);

        _logger.LogInformation(
            "Domain event {EventType} ({EventId}) processed by background job",
            domainEvent.GetType().Name, envelope.EventId);
    }
}
