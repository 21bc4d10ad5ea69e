/*
 * Focuses the password box once the view has loaded, posting the call so it runs after loading
 * finishes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace Braretor.Desktop.Views;

public partial class UnlockView : UserControl
{
	public UnlockView()
	{
		InitializeComponent();
		Loaded += OnLoaded;
	}

	private void OnLoaded(object? sender, RoutedEventArgs e)
	{
		Dispatcher.UIThread.Post(() => PasswordBox.Focus());
	}
}
