namespace NorraTia.App.Services;

/// <summary>Operating readiness of one layout: its score against the required score and the checklist.</summary>
public sealed record OpsReadinessReport(
    Guid LayoutId,
    string LayoutName,
    int Score,
    int RequiredScore,
    bool IsReady,
    string? BlockingReason,
    int CompletedItemCount,
    int TotalItemCount,
    IReadOnlyList<OpsReadinessItem> Items);

/// <summary>One readiness check with its go-to-fix action.</summary>
public sealed record OpsReadinessItem(
    string Key,
    string Label,
    string Description,
    int Weight,
    bool IsComplete,
    string Evidence,
    string ActionLabel,
    string ActionSurface,
    string ActionHref,
    string ActionHint);
