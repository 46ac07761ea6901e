/*
 * Avalonia user control whose constructor only loads its layout from markup.
 */
using Avalonia.Controls;

namespace NorraTia.App.Views;

public partial class YardmasterView : UserControl
{
    public YardmasterView() => InitializeComponent();
}
