using NorraTia.SharedKernel;

namespace NorraTia.Application.Commands.PanelPro;

/// <summary>
/// Command for adding a layer to a PanelPro panel
/// </summary>
public class AddPanelLayerCommand : ICommand<AddPanelLayerResult>
{
    public Guid PanelId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}
