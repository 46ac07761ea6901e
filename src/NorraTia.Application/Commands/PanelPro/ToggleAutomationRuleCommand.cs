/*
 * Defines the request to set an automation rule's enabled flag by rule ID, and a result that
 * reports success or an error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using NorraTia.Application.Common;
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

public class ToggleAutomationRuleCommand : ICommand<ToggleAutomationRuleResult>
{
    public Guid RuleId { get; set; }
    public bool IsEnabled { get; set; }
}

public class ToggleAutomationRuleResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
}
