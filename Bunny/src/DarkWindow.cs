using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Bunny;

/// <summary>Applies DWM non-client dark chrome to every Bunny window.</summary>
public class DarkWindow : Window
{
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <inheritdoc />
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Windows builds below 17763 are skipped and keep the default chrome.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17763)) return; // DWM needs 1809+.

        // OnSourceInitialized is the first point where the window handle exists.
        var hwnd = new WindowInteropHelper(this).Handle;
        var enabled = 1;
        // Older Windows 10 builds use 19 instead of the documented 20; Windows 11 adds border color.
        if (DwmSetWindowAttribute(hwnd, 20, ref enabled, sizeof(int)) != 0)
            _ = DwmSetWindowAttribute(hwnd, 19, ref enabled, sizeof(int));
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000))
        {
            var border = 0x202020; // COLORREF byte order is 0x00BBGGRR.
            // 0x202020 has equal red, green and blue bytes, so byte order does not change the
            // color.
            _ = DwmSetWindowAttribute(hwnd, 35, ref border, sizeof(int));
        }
    }
}
