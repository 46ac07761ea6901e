namespace NorraTia.Domain.Enums.Content;

/// <summary>
/// Kind of event that triggers a content rule.
/// </summary>
public enum EventTriggerKind
{

}
