/*
 * Opens a modal access-bits dialog for the sector row behind a clicked control, but only while
 * advanced features are available.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using App.Avalonia.ViewModels;

namespace App.Avalonia;

public partial class MainWindow : Window
{
	private async void OnEditAccessBitsClick(object? sender, RoutedEventArgs e)
	{
		if (!Vm.AdvancedFeaturesAvailable)
			return;

		// Clicks from controls not bound to a sector row do nothing.
		if ((sender as Control)?.DataContext is not MifareSectorRow row)
			return;

		await new AccessBitsDialog(row.Sector, row.AccessBytes).ShowDialog(this);
	}
}
