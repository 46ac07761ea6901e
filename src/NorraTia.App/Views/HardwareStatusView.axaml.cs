/*
 * Avalonia user control whose visual content is defined in its markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class HardwareStatusView : UserControl
{
    /// <summary>
    /// Builds the control's content from that markup when constructed.
    /// </summary>
    public HardwareStatusView() => InitializeComponent();
}
