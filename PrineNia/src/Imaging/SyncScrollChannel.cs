using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Interop;

namespace PrineNia.Imaging;

/// <summary>
/// Carries synchronised scroll steps between the main windows of running PrineNia processes.
/// Each window marks its handle with a window property; Send passes the step as JSON in a
/// WM_COPYDATA message to every other marked top-level window, and the hook on the own handle
/// hands the steps it receives to the callback on the UI thread.
/// </summary>
public sealed class SyncScrollChannel : IDisposable
{
    private const string PropertyName = "PrineNia.SyncScroll";
    private const int WM_COPYDATA = 0x004A;
    private const uint SMTO_ABORTIFHUNG = 0x0002;
    // Tags the copied data so that WM_COPYDATA messages of other programs are ignored.
    private static readonly IntPtr Signature = 0x50534E43;

    private readonly IntPtr hwnd;
    private readonly Func<ScrollMessage, Task> received;
    private readonly HwndSource? source;
    private bool disposed;

    /// <summary>
    /// The frame metadata is all that the receiving views compare; the rest of DicomMetadata stays
    /// in the sending process.
    /// </summary>
    private sealed record Payload(int Columns, int PageSize, int Group, int Start, int Offset, int Movement,
        string StudyUid, string Modality, string StationName, double? SliceLocation,
        DicomFrameMetadata[] Frames);

    [StructLayout(LayoutKind.Sequential)]
    private struct COPYDATASTRUCT
    {
        public IntPtr dwData;
        public int cbData;
        public IntPtr lpData;
    }

    private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetProp(IntPtr hwnd, string name, IntPtr data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetProp(IntPtr hwnd, string name);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr RemoveProp(IntPtr hwnd, string name);

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessageTimeout(IntPtr hwnd, int message, IntPtr wParam,
        ref COPYDATASTRUCT lParam, uint flags, uint timeout, out IntPtr result);

    public SyncScrollChannel(IntPtr hwnd, Func<ScrollMessage, Task> received)
    {
        this.hwnd = hwnd;
        this.received = received;
        source = HwndSource.FromHwnd(hwnd);
        source?.AddHook(WndProc);
        SetProp(hwnd, PropertyName, 1);
    }

    public void Send(ScrollMessage message)
    {
        if (disposed) return;
        var metadata = message.Metadata;
        byte[] data = JsonSerializer.SerializeToUtf8Bytes(new Payload(message.Columns, message.PageSize,
            message.Group, message.Start, message.Offset, message.Movement, metadata.StudyUid,
            metadata.Modality, metadata.StationName, metadata.SliceLocation, metadata.Frames.ToArray()));
        var targets = new List<IntPtr>();
        EnumWindows((window, _) =>
        {
            if (window != hwnd && GetProp(window, PropertyName) != IntPtr.Zero) targets.Add(window);
            return true;
        }, IntPtr.Zero);
        if (targets.Count == 0) return;
        IntPtr buffer = Marshal.AllocHGlobal(data.Length);
        try
        {
            Marshal.Copy(data, 0, buffer, data.Length);
            var copy = new COPYDATASTRUCT { dwData = Signature, cbData = data.Length, lpData = buffer };
            // A hung receiver is skipped after a short wait so scrolling here never stalls.
            foreach (IntPtr target in targets)
                SendMessageTimeout(target, WM_COPYDATA, hwnd, ref copy, SMTO_ABORTIFHUNG, 500, out _);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private IntPtr WndProc(IntPtr window, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WM_COPYDATA || disposed) return IntPtr.Zero;
        var copy = Marshal.PtrToStructure<COPYDATASTRUCT>(lParam);
        if (copy.dwData != Signature || copy.cbData <= 0) return IntPtr.Zero;
        handled = true;
        try
        {
            // The data is only valid while the message is handled, so it is copied out first.
            var data = new byte[copy.cbData];
            Marshal.Copy(copy.lpData, data, 0, data.Length);
            var payload = JsonSerializer.Deserialize<Payload>(data);
            if (payload is null) return IntPtr.Zero;
            var metadata = new DicomMetadata(0, 0, payload.StudyUid, "", "", "", payload.Modality, "",
                payload.Frames ?? Array.Empty<DicomFrameMetadata>())
            { StationName = payload.StationName ?? "", SliceLocation = payload.SliceLocation };
            // The step is applied after the sender has been answered, so two windows that scroll
            // each other never wait on one another.
            _ = source?.Dispatcher.BeginInvoke(() => received(new ScrollMessage(payload.Columns,
                payload.PageSize, payload.Group, payload.Start, payload.Offset, payload.Movement, metadata)));
        }
        catch (JsonException ex)
        {
            System.Diagnostics.Trace.WriteLine($"Sync scroll message rejected: {ex.Message}");
        }
        return 1;
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        source?.RemoveHook(WndProc);
        RemoveProp(hwnd, PropertyName);
    }
}
