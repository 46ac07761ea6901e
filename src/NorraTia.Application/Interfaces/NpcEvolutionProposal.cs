using NorraTia.Domain.Entities.Operations.Npc;

namespace NorraTia.Application.Interfaces;

/// <summary>
/// The harness's answer to "what should change?" — a declarative,
/// OPT-IN mutation set. A proposal is DATA, never code: it lists subagents, skills,
/// memory notes and an optional prompt addendum. The harness itself keeps running the
/// same fixed tool loop; nothing here takes effect until the proposal is materialized.
/// </summary>
public sealed record EvolutionProposal
{
    /// <summary>Optional prompt addendum text proposed for the harness.</summary>
    public string? PromptAddendum { get; init; }

    /// <summary>Proposed subagents. Empty by default.</summary>
    public IReadOnlyList<SubagentProposal> Subagents { get; init; } = [];

    /// <summary>Proposed methodology notes (skills). Empty by default.</summary>
    public IReadOnlyList<SkillProposal> Skills { get; init; } = [];

    /// <summary>Proposed committed markdown memory notes. Empty by default.</summary>
    public IReadOnlyList<MemoryProposal> Memory { get; init; } = [];

    /// <summary>
    /// True when the proposal asks for nothing — no addendum text and no subagents,
    /// skills or memory notes.
    /// </summary>
    public bool IsEmpty =>
        string.IsNullOrWhiteSpace(PromptAddendum)
        && Subagents.Count == 0
        && Skills.Count == 0
        && Memory.Count == 0;

    /// <summary>Empty proposal — the status quo, and the default. A turn that proposes
    /// nothing is a valid, normal outcome.</summary>
    public static readonly EvolutionProposal Empty = new();
}

/// <summary>
/// A proposed skill — a bounded methodology note, identified by its relative
/// markdown path and carrying a human-friendly name, a description and retrieval metadata.
/// </summary>
public sealed record SkillProposal
{
    /// <summary>The relative markdown path of the skill file
    /// (e.g. <c>skills/churn-prioritization.md</c>).</summary>
    public required string Path { get; init; }

    /// <summary>Human-friendly label (e.g. "Churn Prioritization").</summary>
    public required string Name { get; init; }

    /// <summary>Short description (e.g. "3-month-window methodology for retention questions").</summary>
    public required string Description { get; init; }

    /// <summary>Integer <c>[1,10]</c> — the retrieval ranking key.</summary>
    public int Importance { get; init; } = 5;

    /// <summary>Effectiveness score, <c>0.5</c> by default.</summary>
    public float Effectiveness { get; init; } = 0.5f;
}

/// <summary>
/// A proposed memory note — an authored, committed markdown file at a
/// repository path (a decision, an analysis, a precedent).
/// </summary>
public sealed record MemoryProposal
{
    /// <summary>Repo-relative committed markdown-note path, e.g.
    /// <c>memories/&lt;id&gt;-&lt;title-slug&gt;.md</c>.</summary>
    public required string Path { get; init; }

    /// <summary>Human note title.</summary>
    public required string Title { get; init; }

    /// <summary>The note body itself (markdown).</summary>
    public required string Content { get; init; }

    /// <summary>Integer <c>[1,10]</c> — the retrieval ranking key.</summary>
    public int Importance { get; init; } = 5;

    /// <summary>
    /// Optional location name the note belongs to; <c>null</c> when not known.
    /// </summary>
    public string? LocationName { get; init; }
}

/// <summary>
/// A proposed subagent: its relative markdown path, a human-friendly name, a description,
/// its system instructions, directive and return condition, how it is handled at dispatch
/// time, and its retrieval importance.
/// </summary>
public sealed record SubagentProposal
{
    /// <summary>The relative markdown path of the subagent file
    /// (e.g. <c>subagents/&lt;id&gt;.md</c>).</summary>
    public required string Path { get; init; }

    /// <summary>Human-friendly label (e.g. "CancellationIntentResponder").</summary>
    public required string Name { get; init; }

    /// <summary>Short description of the subagent.</summary>
    public required string Description { get; init; }

    /// <summary>System instructions the subagent runs with.</summary>
    public required string SystemInstructions { get; init; }
    /// <summary>Exactly what this subagent is tasked with.</summary>
    public required string Directive { get; init; }

    /// <summary>Condition under which the subagent reports back.</summary>
    public required string ReturnCondition { get; init; }

    /// <summary>How this subagent's activation is resolved at dispatch time.</summary>
    public NpcSubagentHandlerType HandlerType { get; init; }

    /// <summary>Integer <c>[1,10]</c> — the retrieval ranking key, the same key
    /// a skill uses.</summary>
    public int Importance { get; init; } = 5;
}

/// <summary>
/// Proposal source that never proposes a change: always returns
/// <see cref="EvolutionProposal.Empty"/>.
/// </summary>
public sealed class NoMutationProposalSource : IEvolutionProposalSource
{
    /// <summary>
    /// Returns the shared Empty instance rather than a new record each call, so callers can use
    /// IsEmpty to detect "no change" and must not treat the result as theirs to mutate by "with"
    /// and store back. The context and cancellation token are ignored; a cancelled token still
    /// yields a completed task, not a cancelled one.
    /// </summary>
    public Task<EvolutionProposal> GetProposalAsync(HarnessEvolutionContext context, CancellationToken cancellationToken = default)
        => Task.FromResult(EvolutionProposal.Empty);
}
