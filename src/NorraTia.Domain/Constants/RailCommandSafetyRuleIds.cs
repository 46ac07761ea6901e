namespace NorraTia.Domain.Constants;

/// <summary>
/// Fixed ids under which the safety kernel's system rules are filed.
/// </summary>
public static class RailCommandSafetyRuleIds
{
    /// <summary>The system rulebook holding the safety kernel's rules (HOS enforcement, …).</summary>
    public static readonly Guid SafetyKernelRulebook = Guid.Parse("00000000-0000-0000-0000-000000000010");
}
