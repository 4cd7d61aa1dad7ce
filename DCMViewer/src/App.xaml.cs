using System.IO;
using System.Windows;
using PrineNia.Imaging;

namespace DCMViewer;

/// <summary>Applies the saved viewer settings, then opens the main window and the file given on the command line.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ViewerSettings.Load();
        ViewerSettings.Current.Apply();
        // The corner text comes from the overlay definition beside the program; when it can't be
        // read, images still open without it.
        TextOverlay overlay = new();
        if (overlay.Read(Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Overlay.xml")))
            DicomImageLoader.OverlayOptions = DicomImageLoader.OverlayOptions with { Definition = overlay };
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (e.Args.Length > 0) window.OpenPath(e.Args[0]);
    }
}
