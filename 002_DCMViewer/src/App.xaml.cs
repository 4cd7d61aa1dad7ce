using System.Windows;

namespace DCMViewer;

/// <summary>Applies the saved viewer settings, then opens the main window and the file given on the command line.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ViewerSettings.Load();
        ViewerSettings.Current.Apply();
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (e.Args.Length > 0) window.OpenPath(e.Args[0]);
    }
}
