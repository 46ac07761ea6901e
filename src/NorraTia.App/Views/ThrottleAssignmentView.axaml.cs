/*
 * Code-behind for the throttle assignment user control; it only loads its XAML layout.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class ThrottleAssignmentView : UserControl
{
    public ThrottleAssignmentView() => InitializeComponent();
}
