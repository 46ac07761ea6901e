using System.Text.Json;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// Event emitted by the agentic engine during a turn. Callers wrap these
/// in a SSE frame (web) or a console message (CLI). Keeping it as a
/// discriminated union lets the orchestrator keep its streaming loop provider
/// agnostic — providers translate their SDK-specific streaming events into
/// this small set of turn-level events before they reach us.
/// </summary>
public abstract record WebbTurnEvent;

/// <summary>Incremental text token from the model.</summary>
public sealed record WebbTokenEvent(string Token) : WebbTurnEvent;

/// <summary>The model invoked a tool — fires immediately before execution.</summary>
public sealed record WebbToolUseEvent(string ToolName, string InputJson) : WebbTurnEvent;

/// <summary>A tool finished executing — fires after the runner returns.</summary>
public sealed record WebbToolResultEvent(string ToolName, string ResultJson) : WebbTurnEvent;

/// <summary>
/// A turn finished. Carries token + cost figures for the analytics popup so
/// callers don't need to sum them out of per-Messages snapshots.
/// </summary>
public sealed record WebbTurnCompletedEvent(
    string AssistantMessage,
    string EmittedJson,
    int InputTokens,
    int OutputTokens,
    int CacheReadTokens,
    int CacheCreationTokens,
    decimal CostUsd,
    int DurationMs) : WebbTurnEvent;

/// <summary>
/// Reports a failed turn with a message for the caller to show. The shown records do not say
/// whether a completion event can still follow it, so a consumer should not assume one way or the
/// other.
/// </summary>
public sealed record WebbErrorEvent(string Message) : WebbTurnEvent;
