/*
 * Owns one block of unmanaged memory from AllocHGlobal, exposed as a pointer or span and wrapped
 * into a frozen WPF BitmapSource. A process-wide counter grows by Length on allocation and shrinks
 * by Length on release, so AllocatedBytes reports the bytes still held.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace PrineNia.Imaging;
internal sealed class NativePixelBuffer:Microsoft.Win32.SafeHandles.SafeHandleZeroOrMinusOneIsInvalid{static long allocatedBytes;internal NativePixelBuffer(int length)
:base(true){ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);Length=length;SetHandle(Marshal.AllocHGlobal(length));Interlocked.Add(ref allocatedBytes,length);}
internal int Length{get;}
internal static long AllocatedBytes=>Interlocked.Read(ref allocatedBytes);
/// <summary>
/// Throws ObjectDisposedException once the handle is closed, so Bytes and ToBitmap also fail after
/// disposal.
/// </summary>
internal nint Pointer{get{ObjectDisposedException.ThrowIf(IsClosed,this);return handle;}}
internal unsafe System.Span<byte>Bytes=>new(Pointer.ToPointer(),Length);
protected override bool ReleaseHandle(){Marshal.FreeHGlobal(handle);Interlocked.Add(ref allocatedBytes,-Length);return true;}
/// <summary>
/// Stride is width times bits per pixel divided by 8, so width 512 at 32 bits gives 2048 bytes per
/// row. The checked multiply throws on overflow instead of wrapping.
/// </summary>
internal BitmapSource ToBitmap(int width,int height,double dpiX,double dpiY,PixelFormat format){int stride=checked(width*format.BitsPerPixel)/8;var image=BitmapSource.Create(width,height,dpiX,dpiY,format,null,Pointer,Length,stride);image.Freeze();return image;}}
