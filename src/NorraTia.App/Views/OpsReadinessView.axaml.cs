/*
 * Avalonia user control whose constructor only loads its paired markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class OpsReadinessView : UserControl
{
    public OpsReadinessView()
    {
        // Creates the controls declared in the markup before the view is used.
        InitializeComponent();
    }
}
