/*
 * Shows a DICOM image's tag text in a dialog and lets the user save it. The tags are read on a
 * thread-pool task once the window loads. A cancellation source tied to the window is cancelled
 * and disposed on close, so a pending read can be abandoned. Saving writes the displayed text to a
 * file the user picks.
 */
using Microsoft.Win32;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using PrineNia.Imaging;
using Peldevio.UI;

namespace PrineNia;

public partial class DicomInfoWindow:DialogWindow
{
	readonly CancellationTokenSource lifetime=new();
	readonly string imagePath;
	readonly EnImage sourceImage;
	readonly CancellationToken cancellationToken;

	public DicomInfoWindow(EnImage image)
	{
		InitializeComponent();
		// The token is copied now because reading Token from the source after its disposal on
		// close would throw.
		cancellationToken=lifetime.Token;
		sourceImage=image;
		imagePath=image.Path;
		Loaded+=LoadTags;
		Closed+=(_,_)=>
		{
			lifetime.Cancel();
			lifetime.Dispose();
		};
	}

	async void LoadTags(object sender,RoutedEventArgs e)
	{
		try
		{
			// Cancellation after the window closes is swallowed quietly; any other read error is
			// shown as a warning.
			TagText.Text=await Task.Run(()=>DicomTagText.Read(sourceImage,cancellationToken),cancellationToken);
		}
		catch(OperationCanceledException){}
		catch(Exception ex)
		{
			MessageBox.Show(this,ex.Message,Title,MessageBoxButton.OK,MessageBoxImage.Warning);
		}
	}

	async void Save_Click(object sender,RoutedEventArgs e)
	{
		// The suggested name is the image file name with a .txt extension, for example a.dcm
		// becomes a.txt.
		var dialog=new SaveFileDialog
		{
			FileName=Path.GetFileNameWithoutExtension(imagePath)+".txt",
			DefaultExt=".txt",
			Filter="Text (*.txt)|*.txt",
			AddExtension=true,
			OverwritePrompt=true
		};
		if(dialog.ShowDialog(this)!=true)return;
		try
		{
			// UTF8Encoding(true) writes a byte-order mark before the text.
			await File.WriteAllTextAsync(dialog.FileName,
				TagText.Text,new UTF8Encoding(true));
		}
		catch(Exception ex)
		{
			MessageBox.Show(this,ex.Message,Title,MessageBoxButton.OK,MessageBoxImage.Error);
		}
	}

	void Close_Click(object sender,RoutedEventArgs e)=>Close();
}
