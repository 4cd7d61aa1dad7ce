using System.Runtime.InteropServices;

namespace PrineNia.Settings;

/// <summary>
/// Saves and restores the main window rectangle (Preference MainLeft/Top/Right/Bottom) in screen
/// pixels. The restored size of a maximized or minimized window is what is saved.
/// </summary>
public static class MainWindowPlacement
{
    private const uint SWP_NOZORDER = 0x0004;
    private const uint SWP_NOACTIVATE = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINDOWPLACEMENT
    {
        public int length;
        public int flags;
        public int showCmd;
        public POINT ptMinPosition;
        public POINT ptMaxPosition;
        public StartupMonitor.RECT rcNormalPosition;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT placement);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowPos(IntPtr hwnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    /// <summary>
    /// Stores the window's restored rectangle in the settings; the caller saves the file.
    /// </summary>
    public static void Capture(IntPtr hwnd, PrineNiaSettings settings)
    {
        var placement = new WINDOWPLACEMENT { length = Marshal.SizeOf<WINDOWPLACEMENT>() };
        if (hwnd == IntPtr.Zero || !GetWindowPlacement(hwnd, ref placement)) return;
        var normal = placement.rcNormalPosition;
        var bounds = new WindowBounds(normal.Left, normal.Top, normal.Right, normal.Bottom);
        // The normal rectangle is in work-area coordinates; the offset of the work area within its
        // display turns it into screen coordinates.
        if (StartupMonitor.FindNearest(bounds) is { } monitor)
        {
            int dx = monitor.WorkArea.Left - monitor.Bounds.Left, dy = monitor.WorkArea.Top - monitor.Bounds.Top;
            bounds = new WindowBounds(bounds.Left + dx, bounds.Top + dy, bounds.Right + dx, bounds.Bottom + dy);
        }
        settings.SetMainWindowRect(bounds);
    }

    /// <summary>
    /// Moves the window to the saved rectangle. Nothing happens when no rectangle was saved. With
    /// one monitor pane the rectangle is kept inside the work area of the nearest display; a
    /// window spanning several displays keeps its rectangle as long as it touches one of them.
    /// </summary>
    public static void Restore(IntPtr hwnd, WindowBounds bounds, bool multiMonitor)
    {
        if (bounds.Right <= bounds.Left || bounds.Bottom <= bounds.Top) return;
        if (multiMonitor)
        {
            if (!StartupMonitor.GetAll().Any(m => m.Bounds.Left < bounds.Right && bounds.Left < m.Bounds.Right &&
                                                  m.Bounds.Top < bounds.Bottom && bounds.Top < m.Bounds.Bottom))
                return;
        }
        else if (StartupMonitor.FindNearest(bounds) is { } monitor)
        {
            var work = monitor.WorkArea;
            int width = Math.Min(bounds.Right - bounds.Left, work.Right - work.Left);
            int height = Math.Min(bounds.Bottom - bounds.Top, work.Bottom - work.Top);
            int left = Math.Clamp(bounds.Left, work.Left, work.Right - width);
            int top = Math.Clamp(bounds.Top, work.Top, work.Bottom - height);
            bounds = new WindowBounds(left, top, left + width, top + height);
        }
        ApplyExplicit(hwnd, bounds);
    }

    /// <summary>
    /// Moves the window to exactly the given rectangle, as given on the command line.
    /// </summary>
    public static void ApplyExplicit(IntPtr hwnd, WindowBounds bounds)
    {
        if (hwnd == IntPtr.Zero) return;
        SetWindowPos(hwnd, IntPtr.Zero, bounds.Left, bounds.Top,
            bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, SWP_NOZORDER | SWP_NOACTIVATE);
    }
}
