// A STAND-IN for the NorraTia cloud backend the desktop signs in to. It holds its data in memory,
// loaded at start from seed.json (one user, one organization, one layout with a panel, the element
// palette, a small fleet, the layout's trains), and answers only the routes the desktop's BackendClient and
// Remote* catalogs call, in the camelCase JSON (enums by name) they read, with the Application DTOs where they exist.
// Sign-in issues HMAC-signed JWTs (a fresh key each start) that every /api/rc route and the
// operations hub require.
//
//   dotnet run --project stubs/Backend                       listens on http://localhost:5146
//   ... -- --urls http://127.0.0.1:5147                       another address
//   ... -- --Seed path/to/seed.json                           another seed file
//
// Sign in as operator@norratia.test / railroad (seed.json). Browser (device-code) sign-in is
// approved on the page at /device. The pulled briefcase is the layout's switchboard as JSON, not
// a signed .rspkg (the signing key belongs to the real backend only).
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using NorraTia.Application.DTOs.Crew;
using NorraTia.Application.DTOs.RailCommand;
using NorraTia.Application.DTOs.Simulation;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RailCommand;

await BackendStandIn.Create(args).RunAsync();

public static class BackendStandIn
{
    public const string DefaultUrl = "http://localhost:5146";
    private const string Issuer = "norratia-backend-stand-in";
    private static readonly TimeSpan AccessLifetime = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan DeviceCodeLifetime = TimeSpan.FromMinutes(10);

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(DefaultUrl);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));

        var store = BackendStore.Load(builder.Configuration["Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var key = new SymmetricSecurityKey(RandomNumberGenerator.GetBytes(32));
        builder.Services.AddSingleton(store);
        builder.Services.AddAuthorization();
        builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(o =>
        {
            o.MapInboundClaims = false;
            o.TokenValidationParameters = new TokenValidationParameters
            {
                ValidIssuer = Issuer, ValidAudience = Issuer, IssuerSigningKey = key, NameClaimType = "name",
            };
            // The SignalR client sends the token in the query string of the hub's socket.
            o.Events = new JwtBearerEvents
            {
                OnMessageReceived = c =>
                {
                    if (c.Request.Path.StartsWithSegments("/hubs")) c.Token = c.Request.Query["access_token"];
                    return Task.CompletedTask;
                },
            };
        });
        builder.Services.AddSignalR().AddJsonProtocol(o => o.PayloadSerializerOptions.Converters.Add(new JsonStringEnumConverter()));
        var app = builder.Build();

        object Issue(SeedUser user)
        {
            var access = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer,
                Audience = Issuer,
                Expires = DateTime.UtcNow + AccessLifetime,
                Subject = new ClaimsIdentity([new Claim("sub", user.Id.ToString()), new Claim("name", user.DisplayName), new Claim("email", user.Email)]),
                SigningCredentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256),
            });
            var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            lock (store) store.RefreshTokens[refresh] = user.Id;
            return new
            {
                accessToken = access, refreshToken = refresh, expiresIn = (int)AccessLifetime.TotalSeconds,
                displayName = user.DisplayName, organizationName = store.Organization.Name,
            };
        }
        SeedUser? Authenticate(string? email, string? password) =>
            string.Equals(email, store.User.Email, StringComparison.OrdinalIgnoreCase) && password == store.User.Password ? store.User : null;
        IResult Refused(string error, int status = StatusCodes.Status401Unauthorized) => Results.Json(new { error }, statusCode: status);

        // --- sign-in (the routes BackendClient uses) ---
        app.MapPost("/api/auth/login", (LoginBody body) =>
            Authenticate(body.Email, body.Password) is { } user ? Results.Ok(Issue(user)) : Refused("Wrong e-mail or password."));
        app.MapPost("/api/auth/refresh", (RefreshBody body) =>
        {
            lock (store)
            {
                // Each refresh token is good once: the answer carries its successor.
                if (body.RefreshToken is null || !store.RefreshTokens.Remove(body.RefreshToken, out _))
                    return Refused("The session has ended. Sign in again.");
            }
            return Results.Ok(Issue(store.User));
        });
        app.MapPost("/api/auth/logout", (RefreshBody body) =>
        {
            lock (store) if (body.RefreshToken is not null) store.RefreshTokens.Remove(body.RefreshToken);
            return Results.NoContent();
        });
        app.MapPost("/api/auth/device/start", (HttpRequest http) =>
        {
            var device = new DeviceGrant(Convert.ToHexString(RandomNumberGenerator.GetBytes(20)),
                RandomNumberGenerator.GetString("BCDFGHJKLMNPQRSTVWXZ", 8), DateTimeOffset.UtcNow + DeviceCodeLifetime);
            lock (store) store.DeviceGrants[device.DeviceCode] = device;
            var page = $"{http.Scheme}://{http.Host}/device";
            return Results.Ok(new
            {
                deviceCode = device.DeviceCode, userCode = device.UserCode, verificationUri = page,
                verificationUriComplete = $"{page}?user_code={device.UserCode}", interval = 5,
                expiresIn = (int)DeviceCodeLifetime.TotalSeconds,
            });
        });
        app.MapPost("/api/auth/device/token", (DeviceTokenBody body) =>
        {
            lock (store)
            {
                if (body.DeviceCode is null || !store.DeviceGrants.TryGetValue(body.DeviceCode, out var device)
                    || device.ExpiresAt < DateTimeOffset.UtcNow)
                    return Refused("expired_token", StatusCodes.Status400BadRequest);
                if (device.ApprovedUserId is null) return Refused("authorization_pending", StatusCodes.Status400BadRequest);
                store.DeviceGrants.Remove(body.DeviceCode);
            }
            return Results.Ok(Issue(store.User));
        });
        app.MapGet("/device", (string? user_code) => Results.Content($"""
            <html><body><h3>NorraTia stand-in: approve the desktop's sign-in</h3>
            <form method="post"><input name="user_code" value="{System.Net.WebUtility.HtmlEncode(user_code)}" placeholder="code"/>
            <input name="email" placeholder="e-mail"/><input name="password" type="password" placeholder="password"/>
            <button>Approve</button></form></body></html>
            """, "text/html"));
        app.MapPost("/device", (HttpRequest http) =>
        {
            var form = http.Form;
            if (Authenticate(form["email"], form["password"]) is not { } user) return Results.Content("Wrong e-mail or password.");
            lock (store)
            {
                var device = store.DeviceGrants.Values.FirstOrDefault(d => d.UserCode == form["user_code"] && d.ExpiresAt > DateTimeOffset.UtcNow);
                if (device is null) return Results.Content("Unknown or expired code.");
                store.DeviceGrants[device.DeviceCode] = device with { ApprovedUserId = user.Id };
            }
            return Results.Content("Approved: return to the desktop.");
        }).DisableAntiforgery();

        var api = app.MapGroup("/api").RequireAuthorization();

        // --- account and layouts ---
        api.MapGet("/layouts", () => { lock (store) return store.Layouts.Select(l => new { l.Id, l.Name, l.Scale }).ToList(); });
        api.MapGet("/organizations/user-organizations", () => new[]
        {
            new { id = store.Organization.Id.ToString(), store.Organization.Name, store.Organization.Plan, store.Organization.Role, isPrimary = true, isHome = true },
        });
        api.MapGet("/rc/layouts", () =>
        {
            lock (store)
                return store.Layouts.Select(l => new RcLayoutDto
                {
                    Id = l.Id, Name = l.Name, Scale = l.Scale, NodeCount = l.Cells.Count(c => c.GraphNodeId is not null),
                    EdgeCount = l.EdgeCount, HasHardwareMap = store.HardwareConnections.Any(h => h.LayoutId == l.Id),
                }).ToList();
        });
        api.MapGet("/rc/layouts/{id:guid}/switchboard", (Guid id) =>
        {
            lock (store)
                return store.Layout(id) is { } l
                    ? Results.Ok(new SwitchboardEditorDto { LayoutId = l.Id, Panels = l.Panels.OrderBy(p => p.Index).ToList() })
                    : Results.NotFound();
        });
        api.MapGet("/rc/element-types", () => store.ElementTypes);

        // --- the track editor's writes ---
        api.MapPost("/rc/layouts/{id:guid}/panels", (Guid id, PanelBody body) =>
        {
            lock (store)
            {
                if (store.Layout(id) is not { } layout) return Results.NotFound();
                var panel = new SwitchboardPanelDto
                {
                    PanelId = body.PanelId ?? Guid.NewGuid(), Index = body.Index, Name = body.Name ?? $"Panel {body.Index + 1}",
                    GridWidth = body.GridWidth, GridHeight = body.GridHeight, CellSize = body.CellSize ?? 80,
                };
                layout.Panels.Add(panel);
                return Results.Ok(new { panelId = panel.PanelId });
            }
        });
        api.MapPut("/rc/panels/{id:guid}", (Guid id, PanelBody body) =>
        {
            lock (store)
            {
                if (store.Panel(id) is not { } panel) return Results.NotFound();
                (panel.GridWidth, panel.GridHeight) = (body.GridWidth, body.GridHeight);
                return Results.NoContent();
            }
        });
        api.MapPost("/rc/panels/{pid:guid}/cells", (Guid pid, CellBody body) =>
        {
            lock (store)
            {
                if (store.Panel(pid) is not { } panel) return Results.NotFound();
                if (store.ElementTypes.FirstOrDefault(t => t.Id == body.ElementTypeId) is not { } type)
                    return Results.BadRequest(new { error = $"Unknown element type {body.ElementTypeId}." });
                var cell = new SwitchboardCellDto
                {
                    CellId = body.CellId ?? Guid.NewGuid(), Col = body.Col, Row = body.Row, Band = body.Band,
                    Elevation = body.Elevation, ZIndex = body.ZIndex ?? type.DefaultZIndex, ElementTypeId = type.Id,
                    ElementTypeCode = type.Code, Orientation = body.Orientation, SpanWidth = body.SpanWidth,
                    SpanHeight = body.SpanHeight, IsBlockSegment = body.IsBlockSegment, Name = body.Name,
                    DccAddress = body.DccAddress, TrackClass = body.TrackClass, GraphNodeId = body.GraphNodeId, ConfigJson = body.ConfigJson,
                };
                panel.Cells.Add(cell);
                return Results.Ok(new { cellId = cell.CellId });
            }
        });
        // Edit and move share this route: a body with newCol/newRow is a move.
        api.MapPut("/rc/panels/{pid:guid}/cells/{cid:guid}", (Guid pid, Guid cid, CellChange body) =>
        {
            lock (store)
            {
                if (store.Panel(pid)?.Cells.FirstOrDefault(c => c.CellId == cid) is not { } cell) return Results.NotFound();
                if (body.NewCol is { } col && body.NewRow is { } row)
                {
                    var moving = body.MovingCellIds ?? [];
                    int w = Math.Max(1, cell.SpanWidth), h = Math.Max(1, cell.SpanHeight);
                    var occupied = store.Panel(pid)!.Cells.Any(c => c.CellId != cid && !moving.Contains(c.CellId) && c.Band == cell.Band
                        && col < c.Col + Math.Max(1, c.SpanWidth) && col + w > c.Col && row < c.Row + Math.Max(1, c.SpanHeight) && row + h > c.Row);
                    if (occupied) return Results.Conflict(new { error = $"Target position ({col}, {row}) is occupied on band {cell.Band}." });
                    (cell.Col, cell.Row) = (col, row);
                    return Results.NoContent();
                }
                // As in the project's own update handler: name, address, track class and config are
                // always assigned; the rest only when sent.
                (cell.Name, cell.DccAddress, cell.TrackClass, cell.ConfigJson) = (body.Name, body.DccAddress, body.TrackClass, body.ConfigJson);
                if (body.UpdateGraphNodeId) cell.GraphNodeId = body.GraphNodeId;
                if (body.Orientation is { } o) cell.Orientation = o;
                if (body.SpanWidth is { } sw && body.SpanHeight is { } sh) (cell.SpanWidth, cell.SpanHeight) = (sw, sh);
                if (body.IsBlockSegment is { } b) cell.IsBlockSegment = b;
                if (body.Elevation is { } e) cell.Elevation = e;
                if (body.ZIndex is { } z) cell.ZIndex = z;
                return Results.NoContent();
            }
        });
        api.MapDelete("/rc/panels/{pid:guid}/cells/{cid:guid}", (Guid pid, Guid cid) =>
        {
            lock (store) return store.Panel(pid)?.Cells.RemoveAll(c => c.CellId == cid) > 0 ? Results.NoContent() : Results.NotFound();
        });
        // One graph node per track cell; an edge between two track cells that touch side by side.
        api.MapPost("/rc/layouts/{id:guid}/derive-graph", (Guid id) =>
        {
            lock (store)
            {
                if (store.Layout(id) is not { } layout) return Results.NotFound();
                var trackTypes = store.ElementTypes.Where(t => t.IsTrackElement).Select(t => t.Id).ToHashSet();
                var patched = 0;
                var edges = 0;
                foreach (var panel in layout.Panels)
                {
                    var track = panel.Cells.Where(c => trackTypes.Contains(c.ElementTypeId)).ToList();
                    foreach (var cell in track.Where(c => c.GraphNodeId is null))
                    {
                        cell.GraphNodeId = Guid.NewGuid();
                        patched++;
                    }
                    edges += track.Sum(a => track.Count(b => (b.Col == a.Col + 1 && b.Row == a.Row) || (b.Row == a.Row + 1 && b.Col == a.Col)));
                }
                var nodes = layout.Cells.Count(c => trackTypes.Contains(c.ElementTypeId));
                layout.EdgeCount = edges;
                return Results.Ok(nodes == 0
                    ? new { success = false, nodeCount = 0, edgeCount = 0, cellsPatched = 0, errorMessage = (string?)"The layout has no track to derive a graph from." }
                    : new { success = true, nodeCount = nodes, edgeCount = edges, cellsPatched = patched, errorMessage = (string?)null });
            }
        });

        // --- crew ---
        api.MapGet("/rc/crew/members", () => { lock (store) return store.CrewMembers.ToList(); });
        api.MapPost("/rc/crew/members", (CrewMemberBody body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Name)) return Results.BadRequest(new { error = "A crew member needs a name." });
            var member = new CrewMemberDto
            {
                Id = Guid.NewGuid(), OrganizationId = store.Organization.Id, Name = body.Name, Callsign = body.Callsign ?? string.Empty,
                QualifiedRoles = body.QualifiedRoles ?? [], Status = CrewStatus.Available, CreatedAt = DateTime.UtcNow,
            };
            lock (store) store.CrewMembers.Add(member);
            return Results.Ok(member);
        });
        api.MapGet("/rc/crew/assignments", () =>
        {
            lock (store)
            {
                foreach (var a in store.CrewAssignments)
                    a.DurationMinutes = ((a.ReleasedAtUtc ?? DateTime.UtcNow) - a.AssignedAtUtc).TotalMinutes;
                return store.CrewAssignments.ToList();
            }
        });
        api.MapPost("/rc/crew/assignments", (CrewAssignmentBody body) =>
        {
            lock (store)
            {
                if (store.CrewMembers.FirstOrDefault(m => m.Id == body.CrewMemberId) is not { } member) return Results.NotFound();
                if (!member.IsAvailableForAssignment) return Results.Conflict(new { error = $"{member.Name} is not available." });
                var assignment = new CrewAssignmentDto
                {
                    Id = Guid.NewGuid(), OrganizationId = store.Organization.Id, CrewMemberId = member.Id, TrainId = body.TrainId,
                    DccAddress = body.DccAddress, Role = body.Role, AssignedAtUtc = DateTime.UtcNow, Status = CrewAssignmentStatus.Active,
                    CrewMemberName = member.Name, CrewMemberCallsign = member.Callsign,
                };
                store.CrewAssignments.Add(assignment);
                (member.Status, member.ActiveAssignmentId) = (CrewStatus.OnDuty, assignment.Id);
                return Results.Ok(assignment);
            }
        });
        api.MapPost("/rc/crew/assignments/{id:guid}/release", (Guid id, ReleaseBody body) =>
        {
            lock (store)
            {
                if (store.CrewAssignments.FirstOrDefault(a => a.Id == id && a.IsActive) is not { } assignment) return Results.NotFound();
                (assignment.Status, assignment.ReleasedAtUtc, assignment.StatusReason) = (CrewAssignmentStatus.Released, DateTime.UtcNow, body.ReleaseReason);
                if (store.CrewMembers.FirstOrDefault(m => m.Id == assignment.CrewMemberId) is { } member)
                    (member.Status, member.ActiveAssignmentId) = (CrewStatus.Available, null);
                return Results.NoContent();
            }
        });

        // --- hardware connections ---
        api.MapGet("/rc/hardware-connections", (Guid layoutId) =>
        {
            lock (store) return store.HardwareConnections.Where(h => h.LayoutId == layoutId).OrderBy(h => h.SortOrder).ToList();
        });
        api.MapPost("/rc/hardware-connections", (HardwareBody body) =>
        {
            lock (store)
            {
                if (store.Layout(body.LayoutId) is null) return Results.NotFound();
                var connection = body.ToDto(Guid.NewGuid(), body.LayoutId);
                store.HardwareConnections.Add(connection);
                return Results.Ok(connection);
            }
        });
        api.MapPut("/rc/hardware-connections/{id:guid}", (Guid id, HardwareBody body) =>
        {
            lock (store)
            {
                var index = store.HardwareConnections.FindIndex(h => h.Id == id);
                if (index < 0) return Results.NotFound();
                store.HardwareConnections[index] = body.ToDto(id, store.HardwareConnections[index].LayoutId);
                return Results.NoContent();
            }
        });
        api.MapDelete("/rc/hardware-connections/{id:guid}", (Guid id) =>
        {
            lock (store) return store.HardwareConnections.RemoveAll(h => h.Id == id) > 0 ? Results.NoContent() : Results.NotFound();
        });

        // --- roster (as seeded) ---
        api.MapGet("/rc/rollingstock", () => store.RollingStock);
        api.MapGet("/rc/consists", () => store.Consists);

        // --- sessions ---
        api.MapGet("/rc/operating-sessions", () =>
        {
            lock (store) return new { success = true, sessions = store.OperatingSessions.ToList() };
        });
        api.MapPost("/rc/operating-sessions", (OperatingSessionBody body, ClaimsPrincipal user) =>
        {
            lock (store)
            {
                if (store.Layout(body.LayoutId) is not { } layout) return Results.NotFound(new { error = "Unknown layout." });
                // Resume-or-create: the layout's open session is resumed rather than a second one made.
                if (store.OperatingSessions.FirstOrDefault(s => s.LayoutId == layout.Id
                    && s.Status is OperatingSessionStatus.Ready or OperatingSessionStatus.Running or OperatingSessionStatus.Paused) is { } open)
                    return Results.Ok(new { sessionId = open.Id });
                var session = new OperatingSessionDto
                {
                    Id = Guid.NewGuid(), OrganizationId = store.Organization.Id, LayoutId = layout.Id,
                    Name = $"{body.LayoutName ?? layout.Name} session", HostUserId = user.FindFirst("sub")!.Value,
                    Status = OperatingSessionStatus.Ready, MaxParticipants = 8, ActiveParticipantCount = 1, CreatedAt = DateTime.UtcNow,
                    Settings = body.Role is null && body.Era is null ? null : JsonSerializer.Serialize(new { HostRole = body.Role, Era = body.Era }),
                };
                store.OperatingSessions.Add(session);
                return Results.Ok(new { sessionId = session.Id });
            }
        });
        api.MapGet("/rc/sessions", () =>
        {
            lock (store)
                return new
                {
                    success = true,
                    sessions = store.OpsSessions.Values.Select(s => new OpsSessionSummaryDto
                    {
                        Id = s.Id, LayoutId = s.LayoutId, SessionName = s.Name, Status = "Active", Era = s.Era,
                        ParticipantCount = s.Participants.Count, StartedAtUtc = s.StartedAtUtc,
                    }).ToList(),
                };
        });
        api.MapPost("/rc/sessions", (OpsSessionBody body) =>
        {
            lock (store)
            {
                if (store.Layout(body.LayoutId) is null) return Results.Ok(new { success = false, sessionId = Guid.Empty, errorMessage = "Unknown layout." });
                var session = new OpsSession(Guid.NewGuid(), body.LayoutId, body.SessionName ?? "Operations session", body.Era, DateTime.UtcNow);
                // Each session starts with the seeded trains standing: speed 0, forward, in no block.
                foreach (var train in store.Trains)
                    session.Trains[train.Id] = new TrainStateDto { TrainId = train.Id, Name = train.Name, Direction = "Forward" };
                store.OpsSessions[session.Id] = session;
                return Results.Ok(new { success = true, sessionId = session.Id, errorMessage = (string?)null });
            }
        });
        api.MapGet("/rc/sessions/{id:guid}/participants", (Guid id) =>
        {
            lock (store)
                return store.OpsSessions.TryGetValue(id, out var s)
                    ? Results.Ok(new { success = true, participants = s.Participants.Values.ToList() })
                    : Results.NotFound();
        });
        api.MapPost("/rc/sessions/{id:guid}/join", (Guid id, JoinBody body, ClaimsPrincipal user) =>
        {
            var userId = Guid.Parse(user.FindFirst("sub")!.Value);
            lock (store)
            {
                if (!store.OpsSessions.TryGetValue(id, out var s)) return Results.NotFound();
                s.Participants[userId] = new OpsSessionParticipantDto
                {
                    Id = userId, DisplayName = user.FindFirst("name")?.Value ?? string.Empty, ParticipantType = body.ParticipantType ?? "Human",
                    AuthorityLevel = body.Authority ?? string.Empty, JoinedAtUtc = DateTime.UtcNow,
                };
                return Results.NoContent();
            }
        });

        // --- readiness: what the store holds for the layout, scored ---
        api.MapGet("/rc/layouts/{id:guid}/ops-readiness", (Guid id) =>
        {
            lock (store)
            {
                if (store.Layout(id) is not { } layout) return Results.NotFound();
                var cells = layout.Cells.ToList();
                var hardware = store.HardwareConnections.Count(h => h.LayoutId == id && h.IsEnabled);
                OpsReadinessItemDto Item(string itemKey, string label, int weight, bool done, string evidence, string action) => new()
                {
                    Key = itemKey, Label = label, Weight = weight, IsComplete = done, Evidence = evidence, ActionLabel = action,
                };
                var items = new List<OpsReadinessItemDto>
                {
                    Item("switchboard", "Switchboard drawn", 30, cells.Count > 0, $"{cells.Count} cell(s) on {layout.Panels.Count} panel(s)", "Open the track editor"),
                    Item("graph", "Track graph derived", 30, cells.Any(c => c.GraphNodeId is not null), $"{cells.Count(c => c.GraphNodeId is not null)} node(s)", "Derive the graph"),
                    Item("hardware", "Hardware connected", 20, hardware > 0, $"{hardware} enabled connection(s)", "Add a hardware connection"),
                    Item("roster", "Rolling stock on the roster", 10, store.RollingStock.Count > 0, $"{store.RollingStock.Count} item(s)", "Add rolling stock"),
                    Item("crew", "Crew on the roster", 10, store.CrewMembers.Count > 0, $"{store.CrewMembers.Count} member(s)", "Add crew"),
                };
                var report = new OpsReadinessDto
                {
                    LayoutId = id, LayoutName = layout.Name, Score = items.Where(i => i.IsComplete).Sum(i => i.Weight), SupportsOperations = true,
                    CompletedItemCount = items.Count(i => i.IsComplete), TotalItemCount = items.Count, Items = items,
                    Counts = new OpsReadinessCountsDto { BlockCount = cells.Count(c => c.IsBlockSegment) },
                };
                report.IsReady = report.Score >= report.RequiredScore;
                report.BlockingReason = report.IsReady ? null : items.First(i => !i.IsComplete).Label + " is missing.";
                return Results.Ok(report);
            }
        });

        // --- preferences (per user, as the desktop last saved them) ---
        api.MapGet("/rc/preferences", (ClaimsPrincipal user) =>
        {
            lock (store)
            {
                var saved = store.Preferences.GetValueOrDefault(user.FindFirst("sub")!.Value)?.DeepClone().AsObject() ?? new JsonObject();
                saved["found"] = saved.Count > 0;
                return saved;
            }
        });
        api.MapPut("/rc/preferences", (JsonObject body, ClaimsPrincipal user) =>
        {
            lock (store) store.Preferences[user.FindFirst("sub")!.Value] = body;
            return Results.NoContent();
        });

        // --- briefcase pull and push ---
        api.MapPost("/rc/packages/export", (ExportBody body) =>
        {
            lock (store)
            {
                if (store.Layout(body.LayoutId) is not { } layout) return Results.NotFound();
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new SwitchboardEditorDto { LayoutId = layout.Id, Panels = layout.Panels },
                    new JsonSerializerOptions(JsonSerializerDefaults.Web));
                return Results.File(bytes, "application/octet-stream", $"layout-{layout.Id}.rspkg");
            }
        });
        api.MapPost("/rc/packages/import-offline-session", async (HttpRequest http) =>
        {
            var form = await http.ReadFormAsync();
            bool known;
            lock (store) known = Guid.TryParse(form["layoutId"], out var layoutId) && store.Layout(layoutId) is not null;
            if (!known || form.Files["rspkg"] is null)
                return Results.BadRequest(new { error = "A layoutId and an rspkg file are required." });
            // The stand-in keeps no odometers, calibrations or logs, so nothing of the package merges.
            return Results.Ok(new
            {
                success = true, odometerUpdatesApplied = 0, calibrationRunsImported = 0, sessionLogsImported = 0,
                consistChangesApplied = 0, operationalEventsAppended = 0,
            });
        }).DisableAntiforgery();

        app.MapHub<OperationsHub>("/hubs/operations");
        return app;
    }
}

/// <summary>The operations hub: one group per ops session, whose turnouts and trains it keeps.</summary>
[Authorize]
internal sealed class OperationsHub(BackendStore store) : Hub
{
    private OpsSession Session
    {
        get
        {
            lock (store)
                return Context.Items["session"] is Guid id && store.OpsSessions.TryGetValue(id, out var s)
                    ? s
                    : throw new HubException("Join an operations session first.");
        }
    }

    public async Task JoinOpsSession(Guid sessionId, string authority)
    {
        lock (store)
            if (!store.OpsSessions.ContainsKey(sessionId)) throw new HubException("Unknown operations session.");
        Context.Items["session"] = sessionId;
        await Groups.AddToGroupAsync(Context.ConnectionId, sessionId.ToString());
        await Clients.OthersInGroup(sessionId.ToString()).SendAsync("ParticipantJoined", new { userId = Context.User?.FindFirst("sub")?.Value, authority });
        await Clients.Caller.SendAsync("LayoutStateSnapshot", Snapshot(Session));
    }

    public async Task LeaveOpsSession()
    {
        var session = Session;
        Context.Items.Remove("session");
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, session.Id.ToString());
        await Clients.Group(session.Id.ToString()).SendAsync("ParticipantLeft", new { userId = Context.User?.FindFirst("sub")?.Value });
    }

    public Task ThrowTurnout(Guid turnoutNodeId, string position)
    {
        var session = Session;
        lock (store) session.Turnouts[turnoutNodeId] = position;
        return Clients.Group(session.Id.ToString()).SendAsync("LayoutStateSnapshot", Snapshot(session));
    }

    public Task SetThrottle(Guid trainId, int speed, string direction)
    {
        var session = Session;
        TrainStateDto train;
        lock (store)
        {
            var prior = session.Trains.GetValueOrDefault(trainId);
            session.Trains[trainId] = train = new TrainStateDto
            {
                TrainId = trainId, Name = prior?.Name ?? "Train " + trainId.ToString("N")[..6], Speed = speed, Direction = direction, BlockId = prior?.BlockId,
            };
        }
        return Clients.Group(session.Id.ToString()).SendAsync("TrainPositionUpdated", train.TrainId, train.BlockId, train.Speed, train.Direction, null);
    }

    /// <summary>Accepted; no event the desktop listens for carries function state.</summary>
    public Task SetFunction(Guid trainId, int functionNumber, bool isOn)
    {
        _ = Session;
        return Task.CompletedTask;
    }

    public async Task EmergencyStop(Guid? trainId)
    {
        var session = Session;
        List<TrainStateDto> stopped;
        lock (store)
        {
            stopped = session.Trains.Values.Where(t => trainId is null || t.TrainId == trainId)
                .Select(t => new TrainStateDto { TrainId = t.TrainId, Name = t.Name, Speed = 0, Direction = t.Direction, BlockId = t.BlockId }).ToList();
            foreach (var t in stopped) session.Trains[t.TrainId] = t;
        }
        foreach (var t in stopped)
            await Clients.Group(session.Id.ToString()).SendAsync("TrainPositionUpdated", t.TrainId, t.BlockId, 0, t.Direction, null);
    }

    public Task RequestStateSnapshot() => Clients.Caller.SendAsync("LayoutStateSnapshot", Snapshot(Session));

    private LayoutStateSnapshotDto Snapshot(OpsSession session)
    {
        lock (store)
            return new LayoutStateSnapshotDto
            {
                LayoutId = session.LayoutId,
                SessionId = session.Id,
                TurnoutStates = session.Turnouts.ToDictionary(t => t.Key, t => new TurnoutStateDto { Position = t.Value }),
                TrainStates = session.Trains.ToDictionary(t => t.Key, t => t.Value),
            };
    }
}

/// <summary>Everything the stand-in knows: the seed file's contents plus what the desktop has sent since.</summary>
internal sealed class BackendStore
{
    public required SeedUser User { get; init; }
    public required SeedOrganization Organization { get; init; }
    public List<SeedLayout> Layouts { get; init; } = [];
    public List<ElementTypeRow> ElementTypes { get; init; } = [];
    public List<RcRollingStockDto> RollingStock { get; init; } = [];
    public List<ConsistDto> Consists { get; init; } = [];
    public List<SeedTrain> Trains { get; init; } = [];

    public Dictionary<string, Guid> RefreshTokens { get; } = new();
    public Dictionary<string, DeviceGrant> DeviceGrants { get; } = new();
    public List<CrewMemberDto> CrewMembers { get; } = [];
    public List<CrewAssignmentDto> CrewAssignments { get; } = [];
    public List<HardwareConnectionDto> HardwareConnections { get; } = [];
    public List<OperatingSessionDto> OperatingSessions { get; } = [];
    public Dictionary<Guid, OpsSession> OpsSessions { get; } = new();
    public Dictionary<string, JsonObject> Preferences { get; } = new();

    public static BackendStore Load(string path) =>
        JsonSerializer.Deserialize<BackendStore>(File.ReadAllText(path), SeedJson)
        ?? throw new InvalidDataException($"The seed file {path} is empty.");

    private static readonly JsonSerializerOptions SeedJson = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    public SeedLayout? Layout(Guid id) => Layouts.FirstOrDefault(l => l.Id == id);

    public SwitchboardPanelDto? Panel(Guid id) => Layouts.SelectMany(l => l.Panels).FirstOrDefault(p => p.PanelId == id);
}

internal sealed record SeedUser(Guid Id, string Email, string Password, string DisplayName);
internal sealed record SeedOrganization(Guid Id, string Name, string Plan, string Role);
internal sealed record SeedTrain(Guid Id, string Name);
internal sealed record ElementTypeRow(int Id, string Code, int Band, string DisplayName, string? ConfigSchema, bool IsTrackElement, short DefaultZIndex);

internal sealed class SeedLayout
{
    public Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Scale { get; init; }
    public List<SwitchboardPanelDto> Panels { get; init; } = [];
    /// <summary>Edges found by the last derive-graph.</summary>
    public int EdgeCount { get; set; }
    public IEnumerable<SwitchboardCellDto> Cells => Panels.SelectMany(p => p.Cells);
}

internal sealed record DeviceGrant(string DeviceCode, string UserCode, DateTimeOffset ExpiresAt, Guid? ApprovedUserId = null);

internal sealed record OpsSession(Guid Id, Guid LayoutId, string Name, string? Era, DateTime StartedAtUtc)
{
    public Dictionary<Guid, OpsSessionParticipantDto> Participants { get; } = new();
    public Dictionary<Guid, string> Turnouts { get; } = new();
    public Dictionary<Guid, TrainStateDto> Trains { get; } = new();
}

internal sealed record LoginBody(string? Email, string? Password);
internal sealed record RefreshBody(string? RefreshToken);
internal sealed record DeviceTokenBody(string? DeviceCode);
internal sealed record PanelBody(Guid? PanelId, string? Name, int Index, int GridWidth, int GridHeight, int? CellSize);
internal sealed record CellBody(Guid? CellId, int Col, int Row, SwitchboardBand Band, short Elevation, short? ZIndex, int ElementTypeId,
    byte Orientation, string? Name, int? DccAddress, int SpanWidth, int SpanHeight, bool IsBlockSegment, string? ConfigJson,
    OperationalTrackClass? TrackClass, Guid? GraphNodeId);
internal sealed record CellChange(string? Name, int? DccAddress, OperationalTrackClass? TrackClass, string? ConfigJson, Guid? GraphNodeId,
    bool UpdateGraphNodeId, byte? Orientation, int? SpanWidth, int? SpanHeight, bool? IsBlockSegment, short? Elevation, short? ZIndex,
    int? NewCol, int? NewRow, List<Guid>? MovingCellIds);
internal sealed record CrewMemberBody(string? Name, string? Callsign, List<string>? QualifiedRoles);
internal sealed record CrewAssignmentBody(Guid CrewMemberId, Guid TrainId, int DccAddress, CrewRole Role);
internal sealed record ReleaseBody(string? ReleaseReason);
internal sealed record OperatingSessionBody(Guid LayoutId, string? LayoutName, string? Role, string? Era);
internal sealed record OpsSessionBody(Guid LayoutId, string? SessionName, string? Era);
internal sealed record JoinBody(string? ParticipantType, string? Authority);
internal sealed record ExportBody(Guid LayoutId);

internal sealed record HardwareBody(Guid LayoutId, string DriverType, string ConnectionString, string DisplayName, bool CanTrackPower,
    bool CanLocoControl, bool CanTurnoutControl, bool CanDetection, bool CanSignalControl, bool CanRailCom, bool CanProgramming,
    bool IsPrimary, bool IsEnabled, bool AutoConnect, int SortOrder, string? Source)
{
    public HardwareConnectionDto ToDto(Guid id, Guid layoutId) => new()
    {
        Id = id, LayoutId = layoutId, DriverType = DriverType, ConnectionString = ConnectionString, DisplayName = DisplayName,
        CanTrackPower = CanTrackPower, CanLocoControl = CanLocoControl, CanTurnoutControl = CanTurnoutControl, CanDetection = CanDetection,
        CanSignalControl = CanSignalControl, CanRailCom = CanRailCom, CanProgramming = CanProgramming, IsPrimary = IsPrimary,
        IsEnabled = IsEnabled, AutoConnect = AutoConnect, SortOrder = SortOrder, LastModifiedSource = Source,
    };
}
