using System;

namespace NorraTia.Application.Services.RailCommand.Rspkg
{
    /// <summary>In-memory mirror of the domain SystemRule row.</summary>
    public sealed record RuleExport(
        Guid Id,
        Guid SystemRulebookId,
        string RuleNumber,
        string Name,
        string Description,
        string TriggerType,
        string ActionType,
        DateOnly? EffectiveFrom,
        DateOnly? EffectiveTo,
        int Priority,
        bool IsActive,
        string ConditionExpressionText,
        string ActionParamsJson,
        string AppliesToJson);

    /// <summary>Mirror of the domain RuleScopeOverride row.</summary>
    public sealed record OverrideExport(
        Guid Id,
        Guid RuleId,
        Guid? LayoutId,
        Guid? DivisionId,
        Guid? SubdivisionId,
        Guid? DistrictId,
        Guid? CellId,
        Guid? ElementInstanceId,
        string? ElementClass,
        string? OverrideExpression,
        bool IsDisabled,
        DateOnly? EffectiveFrom,
        DateOnly? EffectiveTo,
        string? Description);
}
