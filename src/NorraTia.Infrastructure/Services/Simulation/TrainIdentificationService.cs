/*
 * Keeps per-layout, in-memory registries of identification readers, of physical-ID-to-train-name
 * mappings and of the latest identification seen in each block, all in dictionaries keyed first by
 * layout ID. ProcessIdentification ties them together: it finds the reader that produced an event,
 * resolves or auto-creates a name mapping for the physical ID, records the result against the
 * reader's block and then pushes an event to that layout's subscribers. A reader must be
 * registered before its events arrive, or the event fails with "Reader not found". Subscriber
 * callbacks run synchronously on the thread that processes or clears an identification.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;

namespace NorraTia.Infrastructure.Services.Simulation;

/// <summary>
/// In-memory implementation of train identification tracking.
/// 
/// Manages track identification readers and the train physical ID mapping.
/// Thread-safe via ConcurrentDictionary.
/// </summary>
public class TrainIdentificationService : ITrainIdentificationService
{
    private readonly ILogger<TrainIdentificationService> _logger;

    // ── State ──
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<Guid, TrainIdReaderDefinition>> _readers = new();
    /// <summary>
    /// Mappings are keyed by physical ID within a layout, so registering a second mapping for the
    /// same physical ID replaces the first.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, TrainIdMapping>> _mappings = new();
    /// <summary>
    /// Holds at most one identification per block: a newer reading at the same block overwrites the
    /// older one, whichever train it names.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ConcurrentDictionary<string, TrainBlockIdentification>> _blockIdentifications = new();
    /// <summary>
    /// Subscriptions are per layout, so events raised for one layout never reach callbacks
    /// registered for another.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, List<Action<TrainIdentificationEvent>>> _subscribers = new();

    public TrainIdentificationService(ILogger<TrainIdentificationService> logger)
    {
        _logger = logger;
    }

    // ── Reader Management ──

    public TrainIdReaderDefinition RegisterReader(Guid layoutId, TrainIdReaderRegistration request)
    {
        // When the request gives no name, the default name combines the technology and the block
        // ID. The reader's Id comes from the definition itself and is the key used for later
        // lookup, unregistration and event matching.
        var reader = new TrainIdReaderDefinition
        {
            BlockId = request.BlockId,
            Technology = request.Technology,
            Name = request.Name ?? $"{request.Technology} Reader @ {request.BlockId}",
            HardwareAddress = request.HardwareAddress,
            Position = request.Position,
            Description = request.Description
        };

        var layoutReaders = _readers.GetOrAdd(layoutId, _ => new ConcurrentDictionary<Guid, TrainIdReaderDefinition>());
        // Indexer assignment overwrites an existing reader with the same Id rather than throwing.
        layoutReaders[reader.Id] = reader;

        _logger.LogInformation("Registered {Technology} reader '{Name}' at block {Block}", reader.Technology, reader.Name, reader.BlockId);
        return reader;
    }

    public void UnregisterReader(Guid layoutId, Guid readerId)
    {
        if (_readers.TryGetValue(layoutId, out var layoutReaders))
        {
            // Removing an unknown reader or layout does nothing. Block identifications already
            // recorded from that reader stay in place.
            layoutReaders.TryRemove(readerId, out _);
        }
    }

    public TrainIdReaderDefinition? GetReader(Guid layoutId, Guid readerId)
    {
        if (_readers.TryGetValue(layoutId, out var layoutReaders))
        {
            if (layoutReaders.TryGetValue(readerId, out var reader))
                return reader;
        }
        return null;
    }

    public IReadOnlyList<TrainIdReaderDefinition> GetReaders(Guid layoutId)
    {
        if (_readers.TryGetValue(layoutId, out var layoutReaders))
            return layoutReaders.Values.ToList();
        return Array.Empty<TrainIdReaderDefinition>();
    }

    public IReadOnlyList<TrainIdReaderDefinition> GetReadersAtBlock(Guid layoutId, string blockId)
    {
        // Filters the full reader list by an exact, case-sensitive block ID match, so a block with
        // no readers gives an empty list.
        return GetReaders(layoutId).Where(r => r.BlockId == blockId).ToList();
    }

    // ── Train ID Mapping ──

    public void RegisterTrainMapping(Guid layoutId, TrainIdMapping mapping)
    {
        var layoutMappings = _mappings.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, TrainIdMapping>());
        layoutMappings[mapping.PhysicalId] = mapping;
        _logger.LogInformation("Mapped physical ID '{PhysicalId}' to train '{TrainName}'", mapping.PhysicalId, mapping.TrainName);
    }

    public void UnregisterTrainMapping(Guid layoutId, string physicalId)
    {
        if (_mappings.TryGetValue(layoutId, out var layoutMappings))
        {
            layoutMappings.TryRemove(physicalId, out _);
        }
    }

    public string? ResolveTrainName(Guid layoutId, string physicalId)
    {
        if (_mappings.TryGetValue(layoutId, out var layoutMappings))
        {
            // Returns null both for an unknown layout and for an unmapped physical ID.
            // ProcessIdentification treats null as a first sighting.
            if (layoutMappings.TryGetValue(physicalId, out var mapping))
                return mapping.TrainName;
        }
        return null;
    }

    public IReadOnlyList<TrainIdMapping> GetTrainMappings(Guid layoutId)
    {
        if (_mappings.TryGetValue(layoutId, out var layoutMappings))
            return layoutMappings.Values.ToList();
        return Array.Empty<TrainIdMapping>();
    }

    // ── Identification Processing ──

    public TrainIdentificationResult ProcessIdentification(Guid layoutId, TrainIdEvent idEvent)
    {
        var reader = GetReader(layoutId, idEvent.ReaderId);
        if (reader == null)
        {
            return TrainIdentificationResult.Fail("Reader not found");
        }

        // Update reader stats
        reader.IdentificationCount++;
        // Stats are written onto the stored reader object itself, so later GetReader and
        // GetReaders calls see the updated count and timestamp.
        reader.LastIdentificationUtc = idEvent.TimestampUtc;

        // Resolve train name
        var physicalId = idEvent.PhysicalId;
        var trainName = ResolveTrainName(layoutId, physicalId);

        var isNewTrain = trainName == null;
        // Because an unknown ID gets a mapping here, it counts as new only once per layout. For
        // example, physical ID A1 seen first gives NewTrainDetected and the name "Unknown (A1)". A
        // second sighting resolves that name and is reported as TrainIdentified.
        if (isNewTrain)
        {
            trainName = $"Unknown ({physicalId})";

            // Auto-create mapping for unknown trains
            RegisterTrainMapping(layoutId, new TrainIdMapping
            {
                PhysicalId = physicalId,
                Technology = idEvent.Technology,
                TrainName = trainName
            });
        }

        // Store block identification
        var blockIdentification = new TrainBlockIdentification
        {
            BlockId = reader.BlockId,
            PhysicalId = physicalId,
            TrainName = trainName ?? $"Unknown ({physicalId})",
            Direction = idEvent.Direction ?? 0,
            Speed = idEvent.Speed,
            IdentifiedUtc = idEvent.TimestampUtc
        };

        var blocks = _blockIdentifications.GetOrAdd(layoutId, _ => new ConcurrentDictionary<string, TrainBlockIdentification>());
        // Keyed by the reader's block, not by the train, so the same train seen at two blocks
        // appears in both until each is cleared.
        blocks[reader.BlockId] = blockIdentification;

        // Publish event
        var eventType = isNewTrain
            ? TrainIdentificationEventType.NewTrainDetected
            : TrainIdentificationEventType.TrainIdentified;

        var trainEvent = new TrainIdentificationEvent
        {
            EventType = eventType,
            BlockId = reader.BlockId,
            PhysicalId = physicalId,
            TrainName = trainName ?? $"Unknown ({physicalId})",
            Direction = idEvent.Direction ?? 0,
            IsNewTrain = isNewTrain,
            TimestampUtc = idEvent.TimestampUtc
        };

        // Notification happens before the log and the return, so a slow subscriber delays the
        // caller's result. Subscriber exceptions are caught and logged inside NotifySubscribers.
        NotifySubscribers(layoutId, trainEvent);

        _logger.LogInformation("Identified train '{Name}' (ID: {PhysicalId}) at block {Block} via {Tech}",
            trainName, physicalId, reader.BlockId, reader.Technology);

        // The NewTrain result carries only the physical ID and the block. Callers that need the
        // generated placeholder name must resolve it or read it from the event.
        return !isNewTrain
            ? TrainIdentificationResult.Identified(physicalId, trainName!, reader.BlockId)
            : TrainIdentificationResult.NewTrain(physicalId, reader.BlockId);
    }

    public TrainBlockIdentification? GetTrainAtBlock(Guid layoutId, string blockId)
    {
        if (_blockIdentifications.TryGetValue(layoutId, out var blocks))
        {
            if (blocks.TryGetValue(blockId, out var identification))
                return identification;
        }
        return null;
    }

    public IReadOnlyList<TrainBlockIdentification> GetAllIdentifiedTrains(Guid layoutId)
    {
        if (_blockIdentifications.TryGetValue(layoutId, out var blocks))
            return blocks.Values.ToList();
        return Array.Empty<TrainBlockIdentification>();
    }

    public void ClearBlockIdentification(Guid layoutId, string blockId)
    {
        if (_blockIdentifications.TryGetValue(layoutId, out var blocks))
        {
            // TrainLeftBlock is published only when an entry was actually removed, and its
            // direction and timestamp are not set.
            if (blocks.TryRemove(blockId, out var removed))
            {
                NotifySubscribers(layoutId, new TrainIdentificationEvent
                {
                    EventType = TrainIdentificationEventType.TrainLeftBlock,
                    BlockId = blockId,
                    PhysicalId = removed.PhysicalId,
                    TrainName = removed.TrainName
                });
            }
        }
    }

    public void ClearAllIdentifications(Guid layoutId)
    {
        if (_blockIdentifications.TryGetValue(layoutId, out var blocks))
        {
            // Clears every block without publishing TrainLeftBlock events, unlike
            // ClearBlockIdentification. Readers and mappings are left untouched.
            blocks.Clear();
        }
    }

    // ── Subscriptions ──

    public IDisposable Subscribe(Guid layoutId, Action<TrainIdentificationEvent> callback)
    {
        // Callback lists are plain List instances, not concurrent collections; every access locks
        // the list itself.
        var subs = _subscribers.GetOrAdd(layoutId, _ => new List<Action<TrainIdentificationEvent>>());
        lock (subs) subs.Add(callback);

        // Disposing the returned handle removes this callback under the same lock. List.Remove
        // drops only the first matching entry, so a callback subscribed twice needs two disposals.
        return new Unsubscriber(() => { lock (subs) subs.Remove(callback); });
    }

    private void NotifySubscribers(Guid layoutId, TrainIdentificationEvent evt)
    {
        if (_subscribers.TryGetValue(layoutId, out var subs))
        {
            List<Action<TrainIdentificationEvent>> snapshot;
            // Copies the list under the lock and invokes the callbacks outside it. This way
            // callbacks can subscribe or unsubscribe without a collection-modified exception, and
            // they do not hold the lock while they run.
            lock (subs) snapshot = subs.ToList();
            foreach (var sub in snapshot)
            {
                // Each callback is isolated: if one throws, the exception is logged and the
                // remaining callbacks still receive the event.
                try { sub(evt); }
                catch (Exception ex) { _logger.LogWarning(ex, "Train identification subscriber threw an exception"); }
            }
        }
    }

    /// <summary>
    /// Disposable subscription that unregisters on dispose.
    /// </summary>
    private sealed class Unsubscriber : IDisposable
    {
        private readonly Action _onDispose;
        public Unsubscriber(Action onDispose) => _onDispose = onDispose;
        public void Dispose() => _onDispose();
    }
}
