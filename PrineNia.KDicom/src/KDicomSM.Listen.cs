/*
 * Runs a TCP listener and serves each accepted connection on its own task. Start copies the
 * supported classes, reverse-role set and called AE title, so later edits do not affect a running
 * listener. Before each accept, the loop waits on a semaphore with MaximumConnections slots, and
 * each connection frees its slot when it ends. Sockets and worker tasks are stored by sequence id
 * and removed when the worker finishes. DisposeAsync cancels, stops the listener, disposes open
 * sockets and waits for the loop, which waits for all workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
namespace PrineNia.KDicom;
public sealed partial class KDicomSM {
 TcpListener? listener;
 CancellationTokenSource? stopping;
 Task? accepting;
 int sequence;
 public event Action<Exception>? ConnectionError;
 public event Action<KDicomSocket>? ConnectionCreated;
 /// <summary>
 /// Port is 0 before Start and after DisposeAsync; after Start with port 0 it shows the port
 /// actually bound.
 /// </summary>
 public int Port=>(listener?.LocalEndpoint as IPEndPoint)?.Port??0;
 public void Start( IPAddress address,int port) {
  // A non-null stopping source marks the manager as started.
  if(stopping!=null)throw new InvalidOperationException("Service manager already started.");
  if(MaximumConnections<1)throw new ArgumentOutOfRangeException(nameof(MaximumConnections));
  var supported=SupportedClasses.ToDictionary(p=>p.Key,p=>p.Value.ToArray(),StringComparer.Ordinal);
  var reverse=ReverseRoleClasses.ToHashSet(StringComparer.Ordinal);var ae=CalledAE;
  listener=new(address,port);listener.Start();stopping=new();
  accepting=AcceptLoopAsync(supported,reverse,ae,stopping.Token);
 }
 async Task AcceptLoopAsync(Dictionary<string,string[]> supported,HashSet<string> reverse,string ae,CancellationToken token) {
  using var slots=new SemaphoreSlim(MaximumConnections);
  try{
   while(true) {
    await slots.WaitAsync(token).ConfigureAwait(false);TcpClient client;
    // No worker exists yet to free the slot, so a failed accept frees it here.
    try{client=await listener!.AcceptTcpClientAsync(token).ConfigureAwait(false);}catch{slots.Release();throw;}
    var id=Interlocked.Increment(ref sequence);
    var socket=new KDicomSocket{Timeout=Timeout,TempDirectory=TempDirectory,RequestReceived=RequestReceived};
    sockets[id]=socket;
    var worker=ServeAsync(socket,client,supported,reverse,ae,slots,token);workers[id]=worker;
    // The continuation runs even if the worker faults, so entries never outlive their connection.
    _=worker.ContinueWith(done=> {
     workers.TryRemove(id,out _);sockets.TryRemove(id,out _);
     },CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
   }
  }catch(OperationCanceledException) when(token.IsCancellationRequested) {
  }catch(SocketException) when(token.IsCancellationRequested) {
  } finally {
   // Runs on cancellation too, so the loop ends only after every connection task is done.
   await Task.WhenAll(workers.Values).ConfigureAwait(false);
  }
 }
 async Task ServeAsync(KDicomSocket socket,TcpClient client,Dictionary<string,string[]> supported,HashSet<string> reverse,string ae,SemaphoreSlim slots,CancellationToken token) {
  try {
   ConnectionCreated?.Invoke(socket);
   // A request is accepted when ValidateCalledAE is off or the called AE matches, and ApprovePeer
   // is null or returns true. Each context gets the first of our transfer syntaxes for its
   // abstract syntax that the peer offers, or null if the abstract syntax is unsupported. Errors
   // are reported only when not stopping, and the slot is always released.
   if(await socket.AcceptAsync(client,a=>(!ValidateCalledAE||a.Called==ae)&&(ApprovePeer?.Invoke(a)??true),p=>(supported.TryGetValue(p.AbstractSyntax,out var xs)?xs.FirstOrDefault(p.TransferSyntaxes.Contains):null,true,reverse.Contains(p.AbstractSyntax)),token).ConfigureAwait(false))await socket.ServeAsync(token).ConfigureAwait(false);
  }catch(Exception error) {if(!token.IsCancellationRequested)ConnectionError?.Invoke(error);
  }finally {socket.Dispose();slots.Release();}
 }
 public async ValueTask DisposeAsync() {
  if(stopping==null)return;
  stopping.Cancel();listener?.Stop();
  foreach(var item in sockets.Values)item.Dispose();
  try {if(accepting!=null)await accepting.ConfigureAwait(false);}finally {stopping.Dispose();stopping=null;listener=null;accepting=null;}
 }
}
