using Avalonia.Controls;

namespace NorraTia.App.Views;

/// <summary>
/// Manages crew member records for engineers and conductors.
/// </summary>
public partial class CrewManagementView : UserControl
{
	/// <summary>
	/// Bindings here expect a CrewManagementViewModel DataContext.
	/// </summary>
	public CrewManagementView()
	{
		InitializeComponent();
	}
}
