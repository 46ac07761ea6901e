namespace NorraTia.Domain.Entities.PanelPro.Automation;

/// <summary>
/// A node of an automation rule's condition tree (<see cref="AutomationRule.ExpressionTreeJson"/>):
/// either a comparison of a layout variable with a value, or "And"/"Or"/"Not" over
/// <see cref="Children"/>.
/// </summary>
public class ExpressionNode
{
    /// <summary>"Compare", "And", "Or" or "Not".</summary>
    public string Type { get; set; } = string.Empty;
    public string? Variable { get; set; }
    public CompareOperator Operator { get; set; }
    public string? Value { get; set; }
    public List<ExpressionNode> Children { get; set; } = new();
}
