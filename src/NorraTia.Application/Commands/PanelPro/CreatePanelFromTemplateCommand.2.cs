/*
 * Declares the request for a template-based panel (target layout, template id, new panel name) and
 * its result, carrying a success flag, new id and message.
 */
using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

public class CreatePanelFromTemplateCommand : ICommand<CreatePanelFromTemplateResult>
{
    public Guid LayoutId { get; set; }
    public Guid TemplateId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class CreatePanelFromTemplateResult
{
    public bool Success { get; set; }
    public Guid Id { get; set; }
    public string? ErrorMessage { get; set; }
}
