using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Editable list of hardware connections. The driver dropdown comes from the ViewModel.
/// </summary>
public partial class HardwareSetupView : UserControl
{
    /// <summary>
    /// Loads the AXAML markup; without this call the view shows nothing.
    /// </summary>
    public HardwareSetupView() => InitializeComponent();
}
