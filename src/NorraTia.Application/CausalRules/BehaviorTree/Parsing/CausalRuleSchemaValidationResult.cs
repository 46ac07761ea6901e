namespace NorraTia.Application.CausalRules.BehaviorTree.Parsing;

/// <summary>
/// Result of JSON-Schema validation of a behavior-tree document.
/// </summary>
/// <param name="IsValid">True if the document conforms to the schema.</param>
/// <param name="Errors">Schema errors when <paramref name="IsValid"/> is false.</param>
public sealed record CausalRuleSchemaValidationResult(
    bool                       IsValid,
    IReadOnlyList<string>      Errors);
