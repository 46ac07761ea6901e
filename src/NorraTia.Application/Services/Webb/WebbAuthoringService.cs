/*
 * Runs one authoring turn against the Anthropic Messages API and streams its events back to the
 * caller. StreamTurnAsync resolves an optional prompt template, asks the tenant usage guard for
 * permission, and gathers grounding text and tool definitions from per-tier providers. It then
 * runs a streaming pass through StreamPassAsync, which maps raw SDK events to Webb events via
 * InterpretStreamEvent. If the model calls search_web, the search runs locally and its result is
 * appended to the conversation, and a second streaming pass follows. Token usage from the passes
 * is priced, recorded against the tenant, and reported in a final completed event.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using Anthropic;
using Anthropic.Models.Messages;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Interfaces;
using NorraTia.Application.Services.Webb.Grounding;
using NorraTia.Domain.Enums;

namespace NorraTia.Application.Services.Webb;

/// <summary>
/// Application-layer orchestrator that renders a prompt against Anthropic, streams
/// the response back to the caller, and emits a <see cref="WebbTurnCompletedEvent"/>
/// with cost + latency metrics on completion.
/// </summary>
public sealed class WebbAuthoringService : IWebbAuthoringService
{
    /// <summary>
    /// Maximum tokens the model may emit per turn.
    /// </summary>
    private const int MaxResponseTokens = 8192;

    private readonly AnthropicClient _client;
    private readonly IWebbPromptLoader _prompts;
    /// <summary>
    /// Searched once per requested tier by matching TierKey; if several providers share a key, only
    /// the first in enumeration order is used.
    /// </summary>
    private readonly IEnumerable<IGroundingSourceProvider> _groundingProviders;
    private readonly IWebbCostCalculator _cost;
    private readonly ITenantWebbUsageGuard _usageGuard;
    private readonly WebSearchProvider _webSearchProvider;
    private readonly ILogger<WebbAuthoringService> _logger;

    /// <summary>Pre-flight cost estimate used by the usage guard for a single authoring turn.</summary>
    private const decimal PreFlightCostEstimateUsd = 0.50m;

    /// <summary>
    /// Every dependency is required; a null argument throws at construction instead of failing
    /// later mid-stream.
    /// </summary>
    public WebbAuthoringService(
        AnthropicClient client,
        IWebbPromptLoader prompts,
        IEnumerable<IGroundingSourceProvider> groundingProviders,
        IWebbCostCalculator cost,
        ITenantWebbUsageGuard usageGuard,
        WebSearchProvider webSearchProvider,
        ILogger<WebbAuthoringService> logger)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        _prompts = prompts ?? throw new ArgumentNullException(nameof(prompts));
        _groundingProviders = groundingProviders ?? throw new ArgumentNullException(nameof(groundingProviders));
        _cost = cost ?? throw new ArgumentNullException(nameof(cost));
        _usageGuard = usageGuard ?? throw new ArgumentNullException(nameof(usageGuard));
        _webSearchProvider = webSearchProvider ?? throw new ArgumentNullException(nameof(webSearchProvider));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<WebbTurnEvent> StreamTurnAsync(
        WebbTurnRequest request,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Throws eagerly on the first MoveNextAsync, before any event is produced.
        ArgumentNullException.ThrowIfNull(request, nameof(request));

        // Started before template resolution, so DurationMs covers the guard check, grounding,
        // both streaming passes and cost recording.
        var sw = Stopwatch.StartNew();

        // ---- Template resolution (fail fast). --------------------------------
        PromptTemplate? template = null;
        // A blank template id means open-prompt mode, where the user text comes from
        // OpenPromptText; a non-blank id that does not resolve ends the turn with a single error
        // event.
        if (!string.IsNullOrWhiteSpace(request.PromptTemplateId))
        {
            template = _prompts.GetById(request.PromptTemplateId);
            if (template is null)
            {
                yield return new WebbErrorEvent($"Prompt template '{request.PromptTemplateId}' not found.");
                yield break;
            }
        }

        // ---- Per-tenant usage guard pre-flight (fail fast). ------------------
        {
            // The guard is consulted before grounding or any API call, so a tenant over its cap
            // costs nothing further. Cancellation propagates as an exception rather than an error
            // event.
            var preflight = await TryPreflightAsync(request, ct).ConfigureAwait(false);
            if (preflight.Error is not null) { yield return preflight.Error; yield break; }
        }

        // ---- Grounding gather. -----------------------------------------------
        var tiersRequested = template?.GroundingTiers ?? ["db_state"];
        // With no template, or a template without tiers, only "db_state" is gathered. Enabling web
        // search adds the "web_search" tier once, without duplicating a tier the template already
        // lists.
        if (request.WebSearchEnabled && !tiersRequested.Contains("web_search"))
        {
            tiersRequested = [.. tiersRequested, "web_search"];
        }

        // Shared by every provider in the loop below; each receives the same request-derived
        // inputs.
        var grounding = new GroundingContext(
            SystemRulebookId: request.SystemRulebookId,
            OrganizationId: request.OrganizationId,
            PromptParameters: request.PromptParameters,
            Attachments: request.Attachments);

        var contextBuilder = new StringBuilder();
        var toolDefinitions = new List<string>();

        // Tiers are processed in list order, so the grounding sections appear in the system prompt
        // in that order.
        foreach (var tier in tiersRequested)
        {
            // A tier with no registered provider is skipped with a warning instead of failing the
            // turn.
            var provider = _groundingProviders.FirstOrDefault(p => p.TierKey == tier);
            if (provider is null)
            {
                _logger.LogWarning("No grounding provider registered for tier '{Tier}' (template {TemplateId})",
                    tier, request.PromptTemplateId);
                continue;
            }

            GroundingPayload payload;
            try
            {
                // Provider failures other than cancellation are logged and the tier is dropped, so
                // the turn continues with partial grounding. Cancellation still aborts the whole
                // turn.
                payload = await provider.GatherAsync(grounding, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Grounding provider '{Tier}' failed", tier);
                continue;
            }

            // Each tier's text is placed under a "## tier" heading, and its tool definitions are
            // pooled across all tiers.
            contextBuilder.AppendLine($"## {tier}");
            contextBuilder.AppendLine(payload.FormattedContextText);
            contextBuilder.AppendLine();
            toolDefinitions.AddRange(payload.ToolDefinitionsJson);
        }

        // ---- System + user text. -------------------------------------------
        var systemText = BuildSystemPrompt(template, contextBuilder.ToString());
        // With a template, "{name}" placeholders in its user body are filled from
        // PromptParameters. Without one, the raw open prompt is used, with null treated as empty.
        var userText = template is null
            ? request.OpenPromptText ?? string.Empty
            : SubstituteParams(template.UserPromptBody, request.PromptParameters);

        // Checked after grounding but before any API call, so an empty prompt is never sent to the
        // model.
        if (string.IsNullOrWhiteSpace(userText))
        {
            yield return new WebbErrorEvent("User prompt is empty.");
            yield break;
        }

        IReadOnlyList<ToolUnion>? sdkTools = null;
        // Tool definitions from any tier are sent only when web search is enabled; otherwise the
        // model receives no tools at all.
        if (request.WebSearchEnabled && toolDefinitions.Count > 0)
        {
            sdkTools = BuildTools(toolDefinitions);
        }

        // The whole system text, including the grounding context, is one block marked with an
        // ephemeral cache-control, which makes it eligible for prompt caching across the two
        // passes.
        var systemBlocks = new List<TextBlockParam>
        {
            new() { Text = systemText, CacheControl = new CacheControlEphemeral() }
        };

        // Mutated during the first pass when a search roundtrip happens; each pass works from its
        // own copy, so the changes only affect the follow-up pass.
        var conversation = new List<MessageParam>
        {
            new UserMessageParam { Content = userText }
        };

        var loopOutput = new StringBuilder();
        // Filled by the usage events of the first pass and then added to by the follow-up pass;
        // they stay zero if no usage event arrives.
        int totalInput = 0, totalOutput = 0, totalCacheRead = 0, totalCacheCreation = 0;
        bool searchToolUsed = false;

        // StreamPassAsync ends after yielding an error, and this loop forwards that error and
        // stops the turn, so no cost is recorded and no completed event is emitted.
        await foreach (var evt in StreamPassAsync(request, conversation, systemBlocks, sdkTools, ct).ConfigureAwait(false))
        {
            switch (evt)
            {
                case WebbTokenEvent tok:
                    loopOutput.Append(tok.Token);
                    yield return tok;
                    break;

                case WebbToolUseEvent toolUse:
                    // Only the first search_web call in the turn is executed; other tool names and
                    // repeat calls are logged and otherwise ignored.
                    if (!searchToolUsed && toolUse.ToolName == "search_web")
                    {
                        yield return toolUse;
                        // The search runs while the first pass is still being enumerated. The
                        // caller therefore sees the tool-use event, then the tool-result event,
                        // and then any remaining tokens from the first pass.
                        var (resultBlocks, syntheticEvt, roundtripTailPair) = await ExecuteWebSearchAsync(toolUse, ct).ConfigureAwait(false);
                        if (syntheticEvt is not null) yield return syntheticEvt;

                        // The assistant message contains only the tool_use block; text the model
                        // streamed before the call is not included in the conversation history.
                        conversation.Add(new AssistantMessageParam
                        {
                            Content = new MessageContentParam(resultBlocks)
                        });
                        // The tool_result block goes in a following user message with the matching
                        // id, as the Messages API requires. The follow-up pass is armed only once
                        // both halves are in place.
                        if (roundtripTailPair is not null)
                        {
                            conversation.Add(new UserMessageParam
                            {
                                Content = new MessageContentParam(new List<ContentBlockParam> { roundtripTailPair })
                            });
                            searchToolUsed = true;
                        }
                    }
                    else
                    {
                        // Limits the turn to one search roundtrip, which bounds its latency and
                        // cost.
                        _logger.LogInformation("Webb: ignoring additional tool call '{Tool}' (single-roundtrip cap)", toolUse.ToolName);
                    }
                    break;

                case WebbTurnUsageEvent usage:
                    // Assigned rather than added, so within the first pass the last usage event
                    // reported by the stream wins.
                    totalInput = usage.InputTokens;
                    totalOutput = usage.OutputTokens;
                    totalCacheRead = usage.CacheReadTokens;
                    totalCacheCreation = usage.CacheCreationTokens;
                    break;

                case WebbErrorEvent err:
                    yield return err;
                    yield break;
            }
        }

        // ---- Follow-up pass after a web search roundtrip. --------------------
        if (searchToolUsed)
        {
            // The second pass sends the extended conversation with the same system blocks and
            // tools. Any further tool calls are ignored, so the turn has at most two API calls.
            await foreach (var evt in StreamPassAsync(request, conversation, systemBlocks, sdkTools, ct).ConfigureAwait(false))
            {
                switch (evt)
                {
                    case WebbTokenEvent tok:
                        loopOutput.Append(tok.Token);
                        yield return tok;
                        break;

                    case WebbTurnUsageEvent usage:
                        // Added to the first pass's figures, so the completed event and the cost
                        // cover both API calls.
                        totalInput += usage.InputTokens;
                        totalOutput += usage.OutputTokens;
                        totalCacheRead += usage.CacheReadTokens;
                        totalCacheCreation += usage.CacheCreationTokens;
                        break;

                    case WebbToolUseEvent followUpToolUse:
                        _logger.LogInformation("Webb: ignoring follow-up tool call '{Tool}' (single-roundtrip cap)", followUpToolUse.ToolName);
                        break;

                    case WebbErrorEvent err:
                        yield return err;
                        yield break;
                }
            }
        }

        var modelOutputText = loopOutput.ToString();
        // The JSON is extracted from the text of both passes joined together, so the first
        // balanced object can begin in either pass.
        var extractedJson = TryExtractJson(modelOutputText);
        // Priced from the accumulated token counts for the request's model, including cache reads
        // and cache creation.
        var totalCost = _cost.Calculate(request.Model, totalInput, totalOutput, totalCacheRead, totalCacheCreation);

        try
        {
            // A recording failure is logged but does not discard the turn; the caller still
            // receives the completed event with the computed cost.
            await _usageGuard.RecordCostAsync(request.OrganizationId, totalCost, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Webb cost record failed for org {OrganizationId} (cost {CostUsd})", request.OrganizationId, totalCost);
        }

        // Always the last event of a successful turn; ElapsedMilliseconds is cast to int for the
        // event.
        yield return new WebbTurnCompletedEvent(
            AssistantMessage: modelOutputText,
            EmittedJson: extractedJson,
            InputTokens: totalInput,
            OutputTokens: totalOutput,
            CacheReadTokens: totalCacheRead,
            CacheCreationTokens: totalCacheCreation,
            CostUsd: totalCost,
            DurationMs: (int)sw.ElapsedMilliseconds);
    }

    /// <summary>
    /// Pre-flight per-tenant spending check. Guard failures are logged and surfaced
    /// as an error event.
    /// </summary>
    private async Task<(WebbErrorEvent? Error, bool ShouldProceed)> TryPreflightAsync(
        WebbTurnRequest request, CancellationToken ct)
    {
        // Passes the fixed 0.50 USD per-turn estimate rather than a size-based figure, so the
        // guard decides on a flat amount for every turn.
        try
        {
            var allowed = await _usageGuard.CanProceedAsync(
                request.OrganizationId, PreFlightCostEstimateUsd, ct).ConfigureAwait(false);
            // A refusal and a guard exception both produce an error event with ShouldProceed
            // false; the caller only checks Error.
            return allowed
                ? (null, true)
                : (new WebbErrorEvent("Monthly Webb usage cap reached for this tenant."), false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Webb usage-guard pre-flight failed for org {OrganizationId}", request.OrganizationId);
            // The exception message is passed through to the caller in the error event text.
            return (new WebbErrorEvent($"Usage guard error: {ex.Message}"), false);
        }
    }

    /// <summary>
    /// Drives a single Anthropic streaming round. C#'s <c>yield return</c> cannot sit
    /// inside a try block with catch handlers, so creating and advancing the enumerator
    /// is hoisted into helpers that handle the exception cases and emit a terminal
    /// <see cref="WebbErrorEvent"/> on failure.
    /// </summary>
    private async IAsyncEnumerable<WebbTurnEvent> StreamPassAsync(
        WebbTurnRequest request,
        List<MessageParam> conversation,
        List<TextBlockParam> systemBlocks,
        IReadOnlyList<ToolUnion>? tools,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Messages is a snapshot taken with ToList, so changes made to the conversation while this
        // pass is being enumerated do not alter the request already built.
        var messageParams = new MessageCreateParams
        {
            Model = request.Model.ToApiId(),
            MaxTokens = MaxResponseTokens,
            System = systemBlocks,
            Messages = conversation.ToList(),
            Thinking = SupportsAdaptiveThinking(request.Model)
                ? new ThinkingConfigAdaptive()
                : null,
            Tools = tools is { Count: > 0 } ? tools : null,
        };

        // Keyed by the content-block index from the stream, so input fragments for concurrent
        // blocks are kept apart.
        var toolUseBuffers = new Dictionary<long, ToolUseAccumulator>();

        // If the stream cannot be created, the error is yielded and nothing is left to dispose.
        if (TryGetEnumerator(messageParams, ct, out var enumerator) is { } initError)
        {
            yield return initError;
            yield break;
        }

        try
        {
            while (true)
            {
                // An exception while advancing becomes a terminal error event; a false result
                // means the stream ended normally.
                var (hasNext, err) = await SafeMoveNextAsync(enumerator!).ConfigureAwait(false);
                if (err is not null) { yield return err; yield break; }
                if (!hasNext) yield break;

                var ev = enumerator!.Current;
                // One SDK event yields zero or one Webb event, passed straight through in order.
                foreach (var evt in InterpretStreamEvent(ev, toolUseBuffers))
                {
                    yield return evt;
                }
            }
        }
        finally
        {
            // Runs on normal end, on error, and when the consumer stops enumerating early, so the
            // HTTP stream is released in each case.
            if (enumerator is not null) await enumerator.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Obtains the streaming enumerator, surfacing errors as a terminal event.</summary>
    private WebbErrorEvent? TryGetEnumerator(
        MessageCreateParams parameters,
        CancellationToken ct,
        out IAsyncEnumerator<RawMessageStreamEvent>? enumerator)
    {
        // Set to null first so the out parameter is defined on the error path.
        enumerator = null;
        try
        {
            // Errors thrown synchronously while creating the stream or its enumerator are caught
            // here; errors raised once reading starts surface in SafeMoveNextAsync.
            var stream = _client.Messages.CreateStreaming(parameters, ct);
            enumerator = stream.GetAsyncEnumerator(ct);
            return null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Anthropic CreateStreaming init failed");
            return new WebbErrorEvent($"Anthropic API error: {ex.Message}");
        }
    }

    /// <summary>Advances the enumerator by one, surfacing errors as a terminal event.</summary>
    private async Task<(bool HasNext, WebbErrorEvent? Error)> SafeMoveNextAsync(
        IAsyncEnumerator<RawMessageStreamEvent> enumerator)
    {
        try
        {
            // The enumerator was created with the token, so cancellation reaches this call and is
            // rethrown instead of being reported as an API error.
            var hasNext = await enumerator.MoveNextAsync().ConfigureAwait(false);
            return (hasNext, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Anthropic stream errored mid-flight");
            return (false, new WebbErrorEvent($"Anthropic API error: {ex.Message}"));
        }
    }

    /// <summary>
    /// Maps a single Anthropic stream event to zero or one Webb turn events.
    /// The SDK's union types are dispatched via their TryPick* helpers.
    /// </summary>
    private static IEnumerable<WebbTurnEvent> InterpretStreamEvent(
        RawMessageStreamEvent ev,
        Dictionary<long, ToolUseAccumulator> toolUseBuffers)
    {
        // Only tool_use block starts register an accumulator. Text and thinking block starts
        // produce nothing; their content arrives later as deltas.
        if (ev.TryPickContentBlockStart(out var start) && start is not null)
        {
            if (start.ContentBlock.TryPickToolUse(out var toolUse) && toolUse is not null)
            {
                // Buffers are not removed when a block stops, so an index reused within the same
                // pass would simply overwrite its accumulator.
                toolUseBuffers[start.Index] = new ToolUseAccumulator(toolUse.ID, toolUse.Name);
            }
            yield break;
        }

        if (ev.TryPickContentBlockDelta(out var delta) && delta is not null)
        {
            // Empty text deltas are dropped, so every token event carries at least one character.
            if (delta.Delta.TryPickText(out var textDelta) && textDelta is not null
                && !string.IsNullOrEmpty(textDelta.Text))
            {
                yield return new WebbTokenEvent(textDelta.Text);
            }
            else if (delta.Delta.TryPickInputJson(out var inputJson) && inputJson is not null
                     && toolUseBuffers.TryGetValue(delta.Index, out var accumulator))
            {
                // Input JSON deltas for an index with no registered tool_use block are ignored.
                accumulator.AppendJson(inputJson.PartialJson);
            }
            yield break;
        }

        if (ev.TryPickContentBlockStop(out var stop) && stop is not null)
        {
            // Stops of text or thinking blocks find no buffer and produce nothing. For a tool
            // block, the joined fragments form the complete input JSON.
            if (toolUseBuffers.TryGetValue(stop.Index, out var completedBuffer))
            {
                yield return new WebbToolUseEvent(completedBuffer.Name, completedBuffer.JsonBuffer.ToString());
            }
            yield break;
        }

        // Message-level deltas carry the usage counts; null counts become zero and oversized
        // values are clamped by ToInt.
        if (ev.TryPickDelta(out var msgDelta) && msgDelta is not null)
        {
            var usage = msgDelta.Usage;
            yield return new WebbTurnUsageEvent(
                InputTokens: ToInt(usage.InputTokens),
                OutputTokens: ToInt(usage.OutputTokens),
                CacheReadTokens: ToInt(usage.CacheReadInputTokens),
                CacheCreationTokens: ToInt(usage.CacheCreationInputTokens));
        }
    }

    /// <summary>
    /// Executes the registered <c>search_web</c> tool against the
    /// <see cref="WebSearchProvider"/> and assembles the synthetic events plus the
    /// tool_use / tool_result tail pair needed to continue the conversation.
    /// </summary>
    private async Task<(
        IReadOnlyList<ContentBlockParam> AssistantRoundtripBlocks,
        WebbToolResultEvent SyntheticEvt,
        ContentBlockParam? RoundtripTailPair)>
        ExecuteWebSearchAsync(WebbToolUseEvent toolUse, CancellationToken ct)
    {
        string query;
        try
        {
            // A malformed input, or a missing or null "query" property, yields an empty query,
            // which is still sent to the search provider.
            using var input = JsonDocument.Parse(toolUse.InputJson);
            query = input.RootElement.TryGetProperty("query", out var queryProp)
                ? queryProp.GetString() ?? string.Empty
                : string.Empty;
        }
        catch (JsonException)
        {
            query = string.Empty;
        }

        // Provider exceptions are not caught here and propagate out of StreamTurnAsync.
        var resultText = await _webSearchProvider.ExecuteSearchAsync(query, ct).ConfigureAwait(false);

        Dictionary<string, JsonElement> inputDict;
        try
        {
            // The model's input is re-parsed into a dictionary for the replayed tool_use block;
            // malformed JSON becomes an empty input.
            inputDict = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(toolUse.InputJson)
                        ?? new Dictionary<string, JsonElement>();
        }
        catch (JsonException)
        {
            inputDict = new Dictionary<string, JsonElement>();
        }

        // Uses a fresh id of "webb_tool_" plus the first 12 hex digits of a GUID; the tool_use and
        // tool_result blocks share it, and that shared id is how the API pairs them.
        var syntheticId = "webb_tool_" + Guid.NewGuid().ToString("N")[..12];
        ContentBlockParam assistantRoundtripBlock = new ToolUseBlockParam
        {
            ID = syntheticId,
            Name = toolUse.ToolName,
            Input = inputDict,
        };
        // Always marked as a success, whatever text the search provider returned.
        ContentBlockParam roundtripTailPair = new ToolResultBlockParam
        {
            ToolUseID = syntheticId,
            Content = resultText,
            IsError = false,
        };
        return (
            AssistantRoundtripBlocks: [assistantRoundtripBlock],
            SyntheticEvt: new WebbToolResultEvent(toolUse.ToolName, resultText),
            RoundtripTailPair: roundtripTailPair);
    }

    private static string BuildSystemPrompt(PromptTemplate? template, string groundingContext)
    {
        var sb = new StringBuilder();
        // A template with a blank system body falls back to the built-in co-author instruction
        // text.
        sb.AppendLine(string.IsNullOrWhiteSpace(template?.SystemPromptBody)
            ? "You are Webb, an expert co-author for railroad operating-rule corpora. Produce precise, citation-backed JSON conforming to the rulebook-bundle schema."
            : template.SystemPromptBody);

        // The grounding section is omitted when no tier produced text.
        if (!string.IsNullOrWhiteSpace(groundingContext))
        {
            sb.AppendLine();
            sb.AppendLine("## Grounding context");
            sb.AppendLine();
            sb.AppendLine(groundingContext);
        }

        // The schema reference section is appended to every system prompt, with or without a
        // template.
        sb.AppendLine();
        sb.AppendLine("## JSON Schema reference");
        sb.AppendLine();
        sb.AppendLine("Produce JSON conforming to docs/features/railcommand/authoring/rulebook-bundle.schema.json.");

        return sb.ToString();
    }

    private static string SubstituteParams(string template, IReadOnlyDictionary<string, string> parameters)
    {
        // Returns the body unchanged when it is empty or there are no parameters.
        if (string.IsNullOrEmpty(template) || parameters.Count == 0) return template;
        var result = template;
        foreach (var (key, value) in parameters)
        {
            // Ordinal, case-sensitive replacement of "{key}". For example, the body "Cite {rule}"
            // with rule=6.3 becomes "Cite 6.3". Placeholders with no matching parameter are left
            // as written.
            result = result.Replace("{" + key + "}", value ?? string.Empty, StringComparison.Ordinal);
        }
        return result;
    }

    /// <summary>
    /// Best-effort extractor for a JSON object embedded in the model output.
    /// Returns null if no balanced <c>{...}</c> region is found.
    /// </summary>
    public static string? TryExtractJson(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        // Scanning starts at the first '{', so only the object beginning there is considered; text
        // before it is skipped.
        int start = text.IndexOf('{');
        if (start < 0) return null;

        int depth = 0;
        bool inString = false;
        bool escape = false;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            // Inside a string, a backslash causes the next character to be skipped, so an escaped
            // quote does not end the string.
            if (escape) { escape = false; continue; }
            if (c == '\\' && inString) { escape = true; continue; }
            // Braces inside strings are not counted. For example, in x {"a":"}"} y the quoted } is
            // skipped, depth returns to 0 at the final brace, and {"a":"}"} is returned.
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;
            if (c == '{') depth++;
            else if (c == '}')
            {
                depth--;
                // The first point where depth returns to zero closes the object; if the text ends
                // before that, the result is null.
                if (depth == 0)
                {
                    return text[start..(i + 1)];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Adaptive thinking is requested only for the two models listed here; all other models are
    /// sent no thinking configuration.
    /// </summary>
    private static bool SupportsAdaptiveThinking(WebbModel model) =>
        model is WebbModel.ClaudeOpus47 or WebbModel.ClaudeSonnet46;

    private static IReadOnlyList<ToolUnion> BuildTools(IReadOnlyList<string> toolDefinitionsJson)
    {
        var list = new List<ToolUnion>(toolDefinitionsJson.Count);
        foreach (var json in toolDefinitionsJson)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // Definitions that are not JSON objects, or that have a blank name, are skipped
                // without an error.
                if (root.ValueKind != JsonValueKind.Object) continue;

                var name = root.GetProperty("name").GetString();
                if (string.IsNullOrWhiteSpace(name)) continue;

                var description = root.TryGetProperty("description", out var descProp)
                    ? descProp.GetString()
                    : null;

                IReadOnlyDictionary<string, JsonElement>? properties = null;
                IReadOnlyList<string>? required = null;
                if (root.TryGetProperty("input_schema", out var schemaProp))
                {
                    if (schemaProp.TryGetProperty("properties", out var propsProp)
                        && propsProp.ValueKind == JsonValueKind.Object)
                    {
                        var dict = new Dictionary<string, JsonElement>();
                        foreach (var prop in propsProp.EnumerateObject())
                        {
                            // Cloned because elements of a JsonDocument become unusable once the
                            // document is disposed at the end of this iteration.
                            dict[prop.Name] = prop.Value.Clone();
                        }
                        properties = dict;
                    }
                    if (schemaProp.TryGetProperty("required", out var reqProp)
                        && reqProp.ValueKind == JsonValueKind.Array)
                    {
                        // Non-string or empty entries in "required" are dropped.
                        required = reqProp.EnumerateArray()
                            .Select(e => e.GetString() ?? string.Empty)
                            .Where(s => s.Length > 0)
                            .ToArray();
                    }
                }

                // Only properties and required are carried over from input_schema; any other
                // schema keys are not copied.
                var inputSchema = new InputSchema
                {
                    Properties = properties,
                    Required = required,
                };
                ToolUnion tool = new Tool
                {
                    Name = name,
                    InputSchema = inputSchema,
                    Description = description,
                };
                list.Add(tool);
            }
            catch (JsonException)
            {
                // Skip malformed tool definitions.
            }
        }
        return list;
    }

    /// <summary>
    /// Null becomes 0, and counts above int.MaxValue are clamped. For example, 3,000,000,000
    /// becomes 2,147,483,647.
    /// </summary>
    private static int ToInt(long? value) =>
        value.HasValue
            ? (int)Math.Min(int.MaxValue, value.Value)
            : 0;

    /// <summary>Mutable accumulator for tool-input JSON streamed in chunks.</summary>
    private sealed class ToolUseAccumulator
    {
        /// <summary>
        /// Created when a tool_use block starts, keyed by block index in StreamPassAsync's
        /// dictionary, and read when that block stops.
        /// </summary>
        public ToolUseAccumulator(string id, string name)
        {
            Id = id;
            Name = name;
            JsonBuffer = new StringBuilder();
        }

        public string Id { get; }
        public string Name { get; }
        public StringBuilder JsonBuffer { get; }

        /// <summary>
        /// Fragments are appended in arrival order; the buffer holds valid JSON only once the block
        /// stop event has arrived.
        /// </summary>
        public void AppendJson(string fragment) => JsonBuffer.Append(fragment);
    }

    /// <summary>Internal-only event carrying token usage from the stream.</summary>
    private sealed record WebbTurnUsageEvent(
        int InputTokens,
        int OutputTokens,
        int CacheReadTokens,
        int CacheCreationTokens) : WebbTurnEvent;
}
