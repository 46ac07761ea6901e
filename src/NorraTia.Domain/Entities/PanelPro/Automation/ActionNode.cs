namespace NorraTia.Domain.Entities.PanelPro.Automation;

/// <summary>
/// Action kinds an automation rule can run; each has its own executor.
/// </summary>
public enum ActionNodeType
{
    SetVariable,
    NetRequest,
    HttpRequest,
    ExpressionAction
}

/// <summary>
/// A node of an automation rule's action tree (<see cref="AutomationRule.ActionTreeJson"/>):
/// one action with its parameters, followed by <see cref="Children"/> in order.
/// </summary>
public class ActionNode
{
    public ActionNodeType Type { get; set; }
    public Dictionary<string, string> Parameters { get; set; } = new();
    public List<ActionNode> Children { get; set; } = new();
}
