/*
 * SetMask puts the given geometry into the Mask element's Data, changing the overlay's shape.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace PrineNia.Controls;

/// <summary>
/// Interaction logic for ShutterOverlay.xaml
/// </summary>
public partial class ShutterOverlay : UserControl
{
	public ShutterOverlay()
	{
		InitializeComponent();
	}

	public void SetMask(Geometry geometry)
	{
		Mask.Data = geometry;
	}
}
