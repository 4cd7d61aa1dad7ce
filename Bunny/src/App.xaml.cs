/*
 * Starts the WPF application only when it can take a machine-wide named mutex. It then sets up
 * logging, fixes the thread culture, limits image workers, loads the bundled overlay and opens the
 * main window. OnExit pairs with OnStartup: the mutex is released only if this process acquired
 * it, and any other process just disposes its handle.
 */
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using PrineNia.Imaging;
using NLog;

namespace Bunny;

/// <summary>WPF lifetime owner and named-mutex single instance guard.</summary>
public partial class App : Application
{
    private Mutex? instanceMutex;
    private bool ownsInstance;

    /// <summary>First managed entry point; acquires single instance before loading any setup.</summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        try
        {
            instanceMutex = new Mutex(false, @"Global\Syterel.Bunny.SingleInstance");
            // A zero timeout tests ownership without blocking. An abandoned mutex means the
            // previous owner died, so this process takes it over.
            try { ownsInstance = instanceMutex.WaitOne(0); }
            catch (AbandonedMutexException) { ownsInstance = true; }
        }
        catch (UnauthorizedAccessException) { ownsInstance = false; }

        // Both a held mutex and a denied one land here, so a second launch exits without touching
        // logging or settings.
        if (!ownsInstance)
        {
            MessageBox.Show("Bunny is already running.", "Bunny", MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        LogManager.Setup().LoadConfigurationFromFile(Path.Combine(AppContext.BaseDirectory, "Bunny.nlog"));
        LogManager.GetCurrentClassLogger().Info("Bunny starting.");

        // Keep DICOM timestamps stable across machines and cap the concurrent image workers.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.GetCultureInfo("en-US");
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.GetCultureInfo("en-US");
        // The worker count is half the processor count, kept between 1 and 3. For example, 16
        // cores give 3 workers and 2 cores give 1.
        DicomWorkQueue.SetMaximumWorkers(Math.Clamp(Environment.ProcessorCount / 2, 1, 3));

        // Load the bundled overlay explicitly rather than resolving settings from the user's profile.
        TextOverlay overlay = new();
        if (!overlay.Read(Path.Combine(AppContext.BaseDirectory, "DefaultSettings", "Overlay.xml")))
        {
            LogManager.GetCurrentClassLogger().Error("Could not load image overlay: {0}", overlay.LastError);
            MessageBox.Show("Could not load the default image overlay.", "Bunny");
            Shutdown(1);
            return;
        }

        DicomImageLoader.OverlayOptions = new OverlayOptions(
            overlay, true, true, true, true, true, true, "Segoe UI", 12d);
        base.OnStartup(e);
        MainWindow = new MainWindow();
        MainWindow.Show();
    }

    /// <summary>Releases the process-wide single-instance mutex.</summary>
    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            if (ownsInstance)
            {
                LogManager.GetCurrentClassLogger().Info("Bunny stopped.");
                LogManager.Shutdown();
            }
        }
        finally
        {
            // ReleaseMutex must run before Dispose, and only when the mutex is owned, because
            // releasing an unowned mutex throws.
            if (ownsInstance) instanceMutex?.ReleaseMutex();
            instanceMutex?.Dispose();
            instanceMutex = null;
            ownsInstance = false;
        }
        base.OnExit(e);
    }
}
