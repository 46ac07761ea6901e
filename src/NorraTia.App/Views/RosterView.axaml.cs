using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views;

/// <summary>The fleet roster — every piece of rolling stock with its DCC address,
/// alongside the consists it runs in.</summary>
public partial class RosterView : UserControl
{
    public RosterView()
    {
        // Without this load the view stays empty; bindings expect a RosterViewModel context.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
