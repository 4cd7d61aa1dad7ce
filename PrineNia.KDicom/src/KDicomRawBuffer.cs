/*
 * Provides a fixed-length byte buffer backed by a temporary file mapped into memory. The view is
 * created on the first Pointer access, can be released with Unmap and is created again on the next
 * access. Dispose releases the view, the mapping and the file, which is deleted when closed. Two
 * static counters track the bytes allocated and the bytes currently mapped across all instances.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
namespace PrineNia.KDicom;
public sealed unsafe class KDicomRawBuffer:IDisposable {
 FileStream? file;MemoryMappedFile? mapping;MemoryMappedViewAccessor? view;byte* pointer;bool disposed,counted;
 static long allocatedBytes;
 static long mappedBytes;
 public int Length {get;}
 internal string FilePath {get;}
 internal static long AllocatedBytes=>Interlocked.Read(ref allocatedBytes);
 internal static long MappedBytes=>Interlocked.Read(ref mappedBytes);
 public KDicomRawBuffer(int length){
  ArgumentOutOfRangeException.ThrowIfNegativeOrZero(length);Length=length;
  FilePath=Path.Combine(Path.GetTempPath(),"PrineNia-Raw-"+Guid.NewGuid().ToString("N")+".raw");
  try {
   // CreateNew fails if the name exists, and DeleteOnClose removes the file when the stream
   // closes.
   file=new(FilePath,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read|FileShare.Delete,1,FileOptions.DeleteOnClose|FileOptions.RandomAccess);
   file.SetLength(length);
   // The stream is left open by the mapping and is closed separately in Dispose.
   mapping=MemoryMappedFile.CreateFromFile(file,null,length,MemoryMappedFileAccess.ReadWrite,HandleInheritability.None,true);
   // The counted flag makes sure Dispose subtracts only what was added, even when construction
   // failed.
   Interlocked.Add(ref allocatedBytes,length);counted=true;
  }catch {Dispose();throw;}
 }
 public IntPtr Pointer {get {
  ObjectDisposedException.ThrowIf(disposed,this);
  if(view==null){
   var next=mapping!.CreateViewAccessor(0,Length,MemoryMappedFileAccess.ReadWrite);
   try{next.SafeMemoryMappedViewHandle.AcquirePointer(ref pointer);}catch{next.Dispose();throw;}
   // AcquirePointer gives the start of the view, so PointerOffset is added to reach byte 0 of the
   // buffer.
   pointer=(byte*)((IntPtr)pointer+(nint)next.PointerOffset);view=next;Interlocked.Add(ref mappedBytes,Length);
  }
  return (IntPtr)pointer;
 }}
 public Span<byte> Bytes => new((void*)Pointer,Length);
 public void Unmap(){
  if(view==null)return;
  // ReleasePointer balances the AcquirePointer in Pointer before the view is disposed.
  view.SafeMemoryMappedViewHandle.ReleasePointer();pointer=null;view.Dispose();view=null;
  Interlocked.Add(ref mappedBytes,-Length);
 }
 public void Dispose(){if(disposed)return;disposed=true;Unmap();mapping?.Dispose();mapping=null;file?.Dispose();file=null;if(counted){Interlocked.Add(ref allocatedBytes,-Length);counted=false;}GC.SuppressFinalize(this);}
 ~KDicomRawBuffer(){Dispose();}
}
