/*
 * Avalonia user control whose constructor only loads the layout declared in its paired markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class SessionListView : UserControl
{
    public SessionListView()
    {
        this.InitializeComponent();
    }
}
