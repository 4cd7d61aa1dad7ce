using System.Windows;
using System.Windows.Controls;

namespace Peldevio.UI.Controls;

/// <summary>
/// Editable text element for annotation drawings.
/// </summary>
public partial class AnnotationTextEditor : TextBox
{
	/// <summary>
	/// Initializes a new annotation text editor.
	/// </summary>
	public AnnotationTextEditor()
	{
		// Loads the XAML part of this editor; it must run before the control is used.
		InitializeComponent();
	}
}
