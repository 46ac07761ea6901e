using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>The start-session card picker: choose role + era, then begin.</summary>
public partial class RoleEraStartView : UserControl
{
    public RoleEraStartView()
    {
        // Loads the compiled AXAML; bindings are compiled against RoleEraStartViewModel.
        InitializeComponent();
    }
}
