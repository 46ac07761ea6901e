// A STAND-IN for the sidecar engine, the local program that drives the DCC command station for the
// operating screens. It drives NO hardware: it keeps the state the commands change (paired tokens,
// throttles, functions, turnouts, throttle assignments) and answers on the routes, in the snake_case
// JSON, that the desktop's sidecar clients use (006's contracts where they fit).
//
//   dotnet run --project stubs/Sidecar                      listens on http://127.0.0.1:5080
//   ... -- --urls http://127.0.0.1:5081                      another address
//   ... -- --PairingCode 123456                              pairing requires this code
//   ... -- --LayoutId <guid>                                 layout id stamped on the events
//   ... -- --Seed path/to/sidecar-seed.json                  another seed (default: sidecar-seed.json beside it)
//
// The seed lists the consists the engine knows (id, train id and name, lead DCC address); the board offers
// those not yet assigned, and an assigned one's row carries its train.
// A detector is simulated with POST /stub/occupancy/{blockId} {"is_occupied":true}.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Mvc;
using NorraTia.RailCommand.Contracts;

await SidecarStandIn.Create(args).RunAsync();

public static class SidecarStandIn
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);
    private const int MaxPollMs = 30_000;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower;
            o.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        });
        var app = builder.Build();
        var pairingCode = app.Configuration["PairingCode"];
        Guid? layoutId = Guid.TryParse(app.Configuration["LayoutId"], out var l) ? l : null;
        var tokens = new ConcurrentDictionary<string, (string OriginatorId, DateTimeOffset ExpiresAt)>();
        var originators = new ConcurrentDictionary<string, string>();
        var engine = new EngineState(JsonSerializer.Deserialize<SidecarSeed>(
            File.ReadAllText(app.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "sidecar-seed.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Consists ?? []);
        var events = new EventLog();

        PairResponse Issue(string originatorId)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            var expiresAt = DateTimeOffset.UtcNow + TokenLifetime;
            tokens[token] = (originatorId, expiresAt);
            return new PairResponse(token, expiresAt, originatorId, PairingContract.GuestUserOrigin);
        }
        string? Bearer(HttpRequest request)
        {
            var header = request.Headers.Authorization.ToString();
            var prefix = PairingContract.TokenScheme + " ";
            if (!header.StartsWith(prefix, StringComparison.Ordinal)) return null;
            var token = header[prefix.Length..];
            return tokens.TryGetValue(token, out var t) && t.ExpiresAt > DateTimeOffset.UtcNow ? token : null;
        }

        app.MapPost(PairingContract.PairPath, (PairRequest request) =>
        {
            if (request.ProtocolVersion != PairingContract.ContractVersion)
                return Results.BadRequest(new PairErrorResponse(PairingErrorReason.VersionMismatch));
            if (pairingCode is not null && string.IsNullOrEmpty(request.PairingCode))
                return Results.Json(new PairErrorResponse(PairingErrorReason.PairingCodeRequired), statusCode: 403);
            if (pairingCode is not null && request.PairingCode != pairingCode)
                return Results.Json(new PairErrorResponse(PairingErrorReason.InvalidCode), statusCode: 403);
            return Results.Ok(Issue(originators.GetOrAdd(request.OriginatorDisplay, _ => Guid.NewGuid().ToString("N"))));
        });
        app.MapPost(PairingContract.RefreshPath, (HttpRequest http) =>
            Bearer(http) is { } old && tokens.TryRemove(old, out var t)
                ? Results.Ok(Issue(t.OriginatorId))
                : Results.Unauthorized());

        app.MapPost("/api/v1/throttle/{vaddr:int}", (HttpRequest http, int vaddr, ThrottleBody body) =>
            Bearer(http) is null ? Results.Unauthorized() : Results.Ok(engine.Throttle(vaddr, body)));
        app.MapPost("/api/v1/function/{vaddr:int}", (HttpRequest http, int vaddr, FunctionBody body) =>
            Bearer(http) is null ? Results.Unauthorized() : Results.Ok(engine.Function(vaddr, body)));
        app.MapPost(EmergencyStopAllContract.Path, (HttpRequest http) =>
            Bearer(http) is null ? Results.Unauthorized() : Results.Ok(engine.EmergencyStopAll()));
        app.MapPost(TurnoutCommandContract.PathPrefix + "{node:guid}", (HttpRequest http, Guid node, TurnoutCommandRequest body) =>
        {
            if (Bearer(http) is null) return Results.Unauthorized();
            if (body.Position is not (TurnoutCommandContract.NormalPosition or TurnoutCommandContract.ReversePosition))
                return Results.Ok(new TurnoutCommandAck(false, "invalid_position"));
            engine.Turnouts[node] = body.Position;
            events.Append(new EngineEvent { Kind = "turnout_position_delta", LayoutId = layoutId, NodeId = node, Position = body.Position, Confirmed = true });
            return Results.Ok(new TurnoutCommandAck(true));
        });
        app.MapPost("/stub/occupancy/{block:guid}", (Guid block, OccupancyBody body) =>
        {
            events.Append(new EngineEvent
            {
                Kind = "block_occupancy_delta", LayoutId = layoutId, BlockId = block, IsOccupied = body.IsOccupied,
                DetectionAddress = body.DetectionAddress, DetectionSystem = body.DetectionSystem,
            });
            return Results.Accepted();
        });
        app.MapGet("/api/v1/events", async (HttpRequest http, long since, [FromQuery(Name = "timeout_ms")] int? timeoutMs, CancellationToken ct) =>
            Bearer(http) is null
                ? Results.Unauthorized()
                : Results.Ok(await events.ReadAsync(since, Math.Clamp(timeoutMs ?? 0, 0, MaxPollMs), ct)));

        app.MapGet("/api/v1/health", () => new { Status = "ok", Version = "stand-in" });
        app.MapGet("/api/v1/hardware", () => engine.Hardware());
        app.MapGet("/api/v1/throttles", () => engine.ThrottleViews());

        app.MapGet("/v1/throttle", (HttpRequest http) =>
            Bearer(http) is null ? Results.Unauthorized() : Results.Ok(engine.Board()));
        app.MapPost("/v1/throttle/assign", (HttpRequest http, AssignBody body) =>
            Bearer(http) is null ? Results.Unauthorized() : Results.Ok(engine.Assign(body)));
        app.MapPost("/v1/throttle/{addr:int}/release", (HttpRequest http, int addr) =>
            Bearer(http) is null ? Results.Unauthorized()
            : engine.Assignments.TryRemove(addr, out _) ? Results.Ok(new { Accepted = true }) : Results.NotFound());
        return app;
    }
}

internal sealed record ThrottleBody(int SpeedStep, bool Forward);
internal sealed record FunctionBody(int Function, bool On);
internal sealed record OccupancyBody(bool IsOccupied, int? DetectionAddress = null, string? DetectionSystem = null);
internal sealed record AssignBody(int VirtualAddress, string ConsistId, string TrainName, string CabDisplayName);
internal sealed record CommandAck(bool Accepted, string? Reason, int VirtualAddress);
internal sealed record SeedConsist(string Id, Guid TrainId, string TrainName, int LeadDccAddress);
internal sealed record SidecarSeed(List<SeedConsist> Consists);
/// <summary>A board row: the assignment as received, with the seeded consist's train and lead address.</summary>
internal sealed record Assignment(int VirtualAddress, string ConsistId, string TrainName, string CabDisplayName, Guid? TrainId, int? LeadDccAddress);

/// <summary>What the engine would have set on the command station, kept in memory.</summary>
internal sealed class EngineState(IReadOnlyList<SeedConsist> consists)
{
    private const int MaxSpeedStep = 126;
    private const int SlotPoolSize = 120;
    private readonly ConcurrentDictionary<int, Loco> _locos = new();
    public ConcurrentDictionary<Guid, string> Turnouts { get; } = new();
    public ConcurrentDictionary<int, Assignment> Assignments { get; } = new();

    private sealed class Loco
    {
        public int SpeedStep;
        public bool Forward = true;
        public bool EmergencyStop;
        public readonly ConcurrentDictionary<int, bool> Functions = new();
    }

    public CommandAck Throttle(int vaddr, ThrottleBody body)
    {
        var loco = _locos.GetOrAdd(vaddr, _ => new Loco());
        lock (loco) (loco.SpeedStep, loco.Forward, loco.EmergencyStop) = (body.SpeedStep, body.Forward, false);
        return new CommandAck(true, "accepted", vaddr);
    }

    public CommandAck Function(int vaddr, FunctionBody body)
    {
        _locos.GetOrAdd(vaddr, _ => new Loco()).Functions[body.Function] = body.On;
        return new CommandAck(true, "accepted", vaddr);
    }

    public EmergencyStopAllAck EmergencyStopAll()
    {
        foreach (var loco in _locos.Values)
            lock (loco) (loco.SpeedStep, loco.EmergencyStop) = (0, true);
        return new EmergencyStopAllAck(true);
    }

    public object Hardware() => new
    {
        CommandStationName = "Sidecar stand-in (no hardware)",
        CommandStationOnline = true,
        TrackPowerOn = true,
        BoundSlotCount = _locos.Count,
        SlotPoolSize,
        SampledAt = DateTimeOffset.UtcNow,
    };

    public IEnumerable<object> ThrottleViews() => _locos.OrderBy(p => p.Key).Select(p =>
    {
        lock (p.Value)
            return (object)new
            {
                ThrottleId = p.Key.ToString(),
                CabName = Assignments.TryGetValue(p.Key, out var a) ? a.CabDisplayName : string.Empty,
                p.Value.SpeedStep,
                MaxSpeedStep,
                DirectionForward = p.Value.Forward,
                Mode = p.Value.EmergencyStop ? "EMERGENCY" : "Normal",
                EmergencyStopActive = p.Value.EmergencyStop,
            };
    }).ToList();

    public object Board() => new
    {
        Assignments = Assignments.Values.OrderBy(a => a.VirtualAddress).ToList(),
        SuggestedVirtualAddress = Enumerable.Range(1, int.MaxValue - 1).First(a => !Assignments.ContainsKey(a)),
        UnassignedActivity = _locos.Keys.Where(a => !Assignments.ContainsKey(a)).Order().ToList(),
        Consists = consists.Where(c => Assignments.Values.All(a => a.ConsistId != c.Id))
            .Select(c => new { ConsistId = c.Id, c.TrainName, VirtualAddress = c.LeadDccAddress }).ToList(),
    };

    public object Assign(AssignBody body)
    {
        var seeded = consists.FirstOrDefault(c => c.Id == body.ConsistId);
        var row = new Assignment(body.VirtualAddress, body.ConsistId, body.TrainName, body.CabDisplayName, seeded?.TrainId, seeded?.LeadDccAddress);
        var accepted = body.VirtualAddress > 0 &&
            Assignments.AddOrUpdate(body.VirtualAddress, row, (_, old) => old.ConsistId == row.ConsistId ? row : old) == row;
        return new { Accepted = accepted, body.VirtualAddress, Reason = accepted ? "accepted" : "address_in_use" };
    }
}

internal sealed record EngineEvent
{
    public long Seq { get; init; }
    public string Kind { get; init; } = string.Empty;
    public Guid? LayoutId { get; init; }
    public Guid? BlockId { get; init; }
    public bool? IsOccupied { get; init; }
    public int? DetectionAddress { get; init; }
    public string? DetectionSystem { get; init; }
    public Guid? NodeId { get; init; }
    public string? Position { get; init; }
    public bool? Confirmed { get; init; }
}

internal sealed record EventBatch(IReadOnlyList<EngineEvent> Events, bool Gap, long NextSince);

/// <summary>The numbered events the long-poll hands out; the oldest are dropped past a bound.</summary>
internal sealed class EventLog
{
    private const int Capacity = 1000;
    private readonly List<EngineEvent> _events = [];
    private long _last;
    private TaskCompletionSource _next = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Append(EngineEvent evt)
    {
        TaskCompletionSource wake;
        lock (_events)
        {
            _events.Add(evt with { Seq = ++_last });
            if (_events.Count > Capacity) _events.RemoveAt(0);
            (wake, _next) = (_next, new(TaskCreationOptions.RunContinuationsAsynchronously));
        }
        wake.TrySetResult();
    }

    public async Task<EventBatch> ReadAsync(long since, int timeoutMs, CancellationToken ct)
    {
        Task next;
        lock (_events)
        {
            var batch = Batch(since);
            if (batch.Gap || batch.Events.Count > 0 || timeoutMs == 0) return batch;
            next = _next.Task;
        }
        await Task.WhenAny(next, Task.Delay(timeoutMs, ct)).WaitAsync(ct);
        lock (_events) return Batch(since);
    }

    /// <summary>A cursor past the last event (another run) or before the oldest kept one is a gap.</summary>
    private EventBatch Batch(long since)
    {
        var oldest = _events.Count > 0 ? _events[0].Seq : _last + 1;
        if (since > _last || since < oldest - 1) return new EventBatch([], true, _last);
        var events = _events.Where(e => e.Seq > since).ToList();
        return new EventBatch(events, false, events.Count > 0 ? events[^1].Seq : since);
    }
}
