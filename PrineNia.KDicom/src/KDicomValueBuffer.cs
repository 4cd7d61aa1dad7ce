/*
 * Owns a fixed-size unmanaged block from AllocHGlobal, exposed as a span and freed once through
 * SafeHandle release. A process-wide counter adds the length on allocation and subtracts it on
 * release, so AllocatedBytes reports the total live bytes.
 */
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace PrineNia.KDicom;

/// <summary>GC-independent, owned storage for a DICOM value.</summary>
internal sealed class KDicomValueBuffer : SafeHandleZeroOrMinusOneIsInvalid
{
    static long allocatedBytes;

    internal KDicomValueBuffer(int length) : base(ownsHandle: true)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);
        Length = length;
        SetHandle(Marshal.AllocHGlobal(length));
        Interlocked.Add(ref allocatedBytes, length);
    }

    internal int Length {
        get;
    }
    internal static long AllocatedBytes => Interlocked.Read(ref allocatedBytes);

    /// <summary>
    /// Spans taken before disposal point at freed memory, so they must not outlive the buffer. Only
    /// access after close is caught here.
    /// </summary>
    internal unsafe Span<byte> Bytes {
        get {
            ObjectDisposedException.ThrowIf(IsClosed, this);
            return new((void*)handle, Length);
        }
    }

    protected override bool ReleaseHandle()
    {
        Marshal.FreeHGlobal(handle);
        Interlocked.Add(ref allocatedBytes, -Length);
        return true;
    }
}
