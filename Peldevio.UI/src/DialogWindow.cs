using System;
using System.Windows;

namespace Peldevio.UI;

/// <summary>
/// Base window of the application's dialogs. It carries the shared dialog resources
/// (Themes/Dialogs.xaml, for example DialogButtonStyle) so content can look them up.
/// </summary>
public class DialogWindow : Window
{
	public DialogWindow()
	{
		Resources.MergedDictionaries.Add(new ResourceDictionary
		{
			Source = new Uri("/Peldevio.UI;component/Themes/Dialogs.xaml", UriKind.Relative)
		});
	}
}
