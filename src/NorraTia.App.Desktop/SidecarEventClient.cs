/*
 * Long-polls the local command server's event feed with the paired bearer token and turns the JSON
 * reply into a SidecarEventBatch, or null when no batch can be produced. PollAsync gets the token
 * from the shared SidecarTokenProvider and sends a GET. On a first 401 it invalidates the cached
 * token and retries once. A missing token, a second 401, any other non-success status, a null
 * body, or an HTTP, task-cancellation or JSON exception inside the request all give null. MapEvent
 * copies each event record, turning a null Kind into an empty string.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.Application.Interfaces;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// The native <see cref="ISidecarEventClient"/>: GETs <c>/api/v1/events</c> on the loopback CommandServer
/// with the paired bearer. Returns null on 401 (re-read the token once) / any failure — the booth stays
/// inert, no bypass.
/// </summary>
internal sealed class SidecarEventClient : ISidecarEventClient
{
    /// <summary>
    /// Snake-case naming makes record properties such as NextSince bind to next_since in the reply.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    private readonly HttpClient _http;
    private readonly SidecarTokenProvider _tokens;

    public SidecarEventClient(HttpClient http, SidecarTokenProvider tokens)
    {
        _http = http;
        _tokens = tokens;
    }

    public async Task<SidecarEventBatch?> PollAsync(long since, int timeoutMs, CancellationToken cancellationToken = default)
    {
        // Request target only (base is path-empty, matching the command client).
        var requestUri = $"/api/v1/events?since={since}&timeout_ms={timeoutMs}";
        // Two passes at most; the second runs only after a first 401, so leaving the loop means
        // the retry was also refused.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // The token read is outside the try, so its exceptions, cancellation included, reach
            // the caller instead of becoming null.
            var token = await _tokens.GetBearerTokenAsync(cancellationToken).ConfigureAwait(false);
            if (token is null)
            {
                return null;
            }
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, requestUri);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await _http.SendAsync(req, cancellationToken).ConfigureAwait(false);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized && attempt == 0)
                {
                    _tokens.Invalidate();
                    continue;
                }
                if (!resp.IsSuccessStatusCode)
                {
                    return null;
                }
                var dto = await resp.Content.ReadFromJsonAsync<EventsDto>(JsonOptions, cancellationToken).ConfigureAwait(false);
                if (dto is null)
                {
                    return null;
                }
                // A missing events array becomes an empty list, so a reply carrying only gap and
                // next_since still gives a batch.
                var events = (dto.Events ?? []).ConvertAll(MapEvent);
                return new SidecarEventBatch(events, dto.Gap, dto.NextSince);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                return null;
            }
        }
        return null;
    }

    private static SidecarEvent MapEvent(EventDto d) => new()
    {
        Seq = d.Seq,
        Kind = d.Kind ?? string.Empty,
        LayoutId = d.LayoutId,
        BlockId = d.BlockId,
        IsOccupied = d.IsOccupied,
        DetectionAddress = d.DetectionAddress,
        DetectionSystem = d.DetectionSystem,
        NodeId = d.NodeId,
        Aspect = d.Aspect,
        Position = d.Position,
        Confirmed = d.Confirmed,
    };

    private sealed record EventsDto(List<EventDto> Events, bool Gap, long NextSince);
    private sealed record EventDto(
        long Seq,
        string Kind,
        Guid? LayoutId,
        Guid? BlockId,
        bool? IsOccupied,
        int? DetectionAddress,
        string? DetectionSystem,
        Guid? NodeId,
        string? Aspect,
        string? Position,
        bool? Confirmed);
}
