using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// View shell for conductor-only train, ordered procedure, and switchlist projections.
/// </summary>
public partial class ConductorView : UserControl
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ConductorView"/> class.
    /// </summary>
    public ConductorView()
    {
        // Loads the compiled XAML; bindings resolve against a ConductorViewModel set as
        // DataContext elsewhere.
        InitializeComponent();
    }
}
