/*
 * Runs one DICOM association over TCP, either as requestor through ConnectAsync or as acceptor
 * through AcceptAsync, and then exchanges DIMSE messages split into P-DATA fragments. SendAsync
 * and ReceiveAsync each hold their own gate, so one message at a time goes out and one comes in.
 * ExecuteAsync and ServeAsync share an operation gate that admits one request/response exchange or
 * serve loop at a time. Any failure while connecting, sending or receiving disposes the whole
 * socket, and the disposal cancels a lifetime token that every per-call deadline is linked to.
 * Events report progress, and an exception thrown by a subscriber is traced and never reaches the
 * network code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
namespace PrineNia.KDicom{
public sealed class KDicomSocket:IAsyncDisposable,IDisposable{
 /// <summary>
 /// sendGate keeps PDUs from two senders from interleaving on the stream, receiveGate does the same
 /// for reads, and operationGate pairs each request with its responses.
 /// </summary>
 readonly SemaphoreSlim sendGate=new(1,1),operationGate=new(1,1),receiveGate=new(1,1);
 readonly CancellationTokenSource lifetime=new();
 /// <summary>
 /// Leftover PDVs from a PDU are kept here between ReceiveAsync calls, because one PDU can carry
 /// the end of one message and the start of the next.
 /// </summary>
 readonly Queue<KDicomPDV> pdvs=new();
 /// <summary>
 /// The count is above zero only on the async flow running a RequestReceived handler, so
 /// ExecuteAsync called from inside that handler can skip the operation gate its caller already
 /// holds.
 /// </summary>
 readonly AsyncLocal<int> dispatchDepth=new();
 TcpClient? client;
 NetworkStream? stream;
 int nextId;
 public KDicomAssociate Associate{get;private set;}=new();
 public bool IsAssociated{get;private set;}
 public bool IsRequestor{get;private set;}
 public TimeSpan Timeout{get;set;}=TimeSpan.FromSeconds(30);
 /// <summary>
 /// 8L&lt;&lt;30 is 8 GiB, and it limits both outgoing and incoming datasets.
 /// </summary>
 public long MaximumDatasetBytes{get;set;}=8L<<30;
 public string TempDirectory{get;set;}=Path.GetTempPath();
 public Func<KDicomSocket,KDicomSOP,CancellationToken,Task>? RequestReceived{get;set;}
 /// <summary>
 /// The result wraps within 1..65535 and never yields 0. For example, counter 65535 gives
 /// 65534%65535+1 = 65535, and counter 65536 gives 0+1 = 1.
 /// </summary>
 public ushort NextMessageId(){int value=Interlocked.Increment(ref nextId);return (ushort)((value-1)%65535+1);}
 string? peerAddress;
 public string? PeerAddress=>peerAddress;
 public async Task ConnectAsync(string host,int port,CancellationToken token=default){
  ObjectDisposedException.ThrowIf(disposed,this);
  // A socket object serves for one connection only, because a failed or finished attempt leaves
  // client set and the object disposed.
  if(client!=null) throw new InvalidOperationException("Socket is already connected or was previously used.");
  using var timeout=Deadline(token);
  client=new(){NoDelay=true};
  try{
   await client.ConnectAsync(host,port,timeout.Token).ConfigureAwait(false);stream=client.GetStream();IsRequestor=true;peerAddress=client.Client.RemoteEndPoint?.ToString();
   await Associate.Encode(true).WriteAsync(stream,timeout.Token).ConfigureAwait(false);Notify("Association request sent");
   var response=await KDicomPDU.ReadAsync(stream,1<<24,timeout.Token).ConfigureAwait(false);
   // For a rejection PDU, bytes 1 to 3 of the body are reported as result, source and reason.
   if(response.Type==3) throw new IOException($"DICOM association rejected: result={response.Body[1]}, source={response.Body[2]}, reason={response.Body[3]}.");
   Associate.DecodeAccept(response);
   if(!Associate.Presentations.Any(p=>p.Accepted)) throw new IOException("No presentation context accepted.");
   IsAssociated=true;Notify("Association accepted");
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// The caller's approve decides whether the association is accepted at all. negotiate picks a
 /// transfer syntax and the roles for each proposed presentation context.
 /// </summary>
 internal async Task<bool> AcceptAsync(System.Net.Sockets.TcpClient accepted,Func<KDicomAssociate,bool> approve,Func<KDicomPres,(string?Transfer,bool Scu,bool Scp)> negotiate,CancellationToken token){
  client=accepted;client.NoDelay=true;stream=client.GetStream();using var timeout=Deadline(token);peerAddress=client.Client.RemoteEndPoint?.ToString();
  // DecodeRequest replaces Associate with the peer's proposal, so the local maximum PDU length is
  // saved here and restored right after decoding.
  var localMaximum=Associate.MaxPduLength;
  try{
   var request=await KDicomPDU.ReadAsync(stream,1<<24,timeout.Token).ConfigureAwait(false);Associate=KDicomAssociate.DecodeRequest(request);Associate.MaxPduLength=localMaximum;Notify("Association request received");
   if(!approve(Associate)){Notify("Association rejected");await new KDicomPDU(3,[0,1,1,7]).WriteAsync(stream,timeout.Token).ConfigureAwait(false);Dispose();return false;}
   foreach(var p in Associate.Presentations){
    // A context is accepted only when the chosen transfer syntax is one the peer offered, so a
    // null or unoffered choice yields result 3 with an empty selected transfer.
    var result=negotiate(p);bool ok=result.Transfer!=null&&p.TransferSyntaxes.Contains(result.Transfer);
    // The roles are ANDed with the peer's proposal, so the acceptor can only narrow what was
    // proposed and never widen it. If neither role survives, result 1 overrides the earlier
    // result.
    p.Result=ok?(byte)0:(byte)3;p.SelectedTransfer=ok?result.Transfer!:"";p.ScuRole&=result.Scu;p.ScpRole&=result.Scp;
    if(!p.ScuRole&&!p.ScpRole)p.Result=1;
   }
   await Associate.Encode(false).WriteAsync(stream,timeout.Token).ConfigureAwait(false);IsAssociated=true;Notify("Association accepted");return true;
  }catch{Dispose();throw;}
 }
 /// <summary>
 /// Each call gets its own timer that runs for Timeout. It fires on the caller's token, on the
 /// timer, or when Dispose cancels lifetime.
 /// </summary>
 CancellationTokenSource Deadline(CancellationToken token){var result=CancellationTokenSource.CreateLinkedTokenSource(token,lifetime.Token);result.CancelAfter(Timeout);return result;}
 NetworkStream Stream=>IsAssociated&&stream!=null?stream:throw new InvalidOperationException("DICOM association is not established.");
 /// <summary>
 /// A ContextId of 0 means no context was chosen yet, and one is looked up from the affected class
 /// UID, or from the requested one when the affected UID is empty.
 /// </summary>
 KDicomPres Context(KDicomSOP message){if(message.ContextId==0)message.ContextId=Associate.GetPID(message.AffectedClassUid.Length>0?message.AffectedClassUid:message.RequestedClassUid);var p=Associate.GetPresentation(message.ContextId);if(!p.Accepted)throw new InvalidOperationException("Presentation context was not accepted.");ValidateClass(p,message);return p;}
 static void ValidateClass(KDicomPres context,KDicomSOP message){
  string actual=message.AffectedClassUid.Length>0?message.AffectedClassUid:message.RequestedClassUid;
  // C-CANCEL requests and responses that carry no class UID are not checked against the context's
  // abstract syntax.
  if(message.Command==KD_DIMSE.C_CANCEL_RQ||(message.IsResponse&&actual.Length==0))return;
  if(context.AbstractSyntax=="1.2.840.10008.5.1.1.9"&&message.Command==KD_DIMSE.N_DELETE_RP) return;
  // One abstract syntax also admits four other class UIDs, which lets messages for those classes
  // travel on that context.
  bool matches=actual==context.AbstractSyntax||(context.AbstractSyntax=="1.2.840.10008.5.1.1.9"&&(
   actual=="1.2.840.10008.5.1.1.1"||actual=="1.2.840.10008.5.1.1.2"
   ||actual=="1.2.840.10008.5.1.1.4"||actual=="1.2.840.10008.5.1.1.16"));
  if(!matches) throw new InvalidDataException("DIMSE SOP Class does not match presentation context.");
 }
 /// <summary>
 /// The role flags are taken from the requestor's side. A requestor that sends a request, or an
 /// acceptor that receives one, needs ScuRole. The two other cases need ScpRole.
 /// </summary>
 void CheckRole(KDicomPres context,bool sendingRequest){
  if(sendingRequest==IsRequestor?!context.ScuRole:!context.ScpRole)
   throw new InvalidDataException("DIMSE operation conflicts with negotiated SCU/SCP roles.");
 }
 internal FileStream TemporaryFile(){
  Directory.CreateDirectory(TempDirectory);
  string path=Path.Combine(TempDirectory,"prinenia-dimse-"+Guid.NewGuid().ToString("N")+".tmp");
  // CreateNew together with a GUID name keeps two transfers from sharing a file, and DeleteOnClose
  // removes the file once its stream is disposed.
  return new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.Read|FileShare.Delete,1<<16,FileOptions.DeleteOnClose|FileOptions.Asynchronous);
 }
 public async Task SendAsync(KDicomSOP message,CancellationToken token=default){
  await sendGate.WaitAsync(token).ConfigureAwait(false);
  try{
   var network=Stream;var context=Context(message);
   // Responses and cancels skip the role check, because they answer or stop an exchange the peer
   // started.
   if(!message.IsResponse&&message.Command!=KD_DIMSE.C_CANCEL_RQ) CheckRole(context,true);
   using var timeout=Deadline(token);
   using var command=new MemoryStream(message.EncodeCommandset(),false);
   using var dataset=message.HasDataset?TemporaryFile():null;
   // The dataset is fully written to a temporary file before any PDU goes out. This gives the
   // fragmenter a known length for its last-fragment flag and its progress totals, and keeps the
   // encoding work off the network path.
   if(dataset!=null)
    await Task.Run(()=>{
     timeout.Token.ThrowIfCancellationRequested();
     using var ds=new KDicomDS();
     var syntax=ds.GetTransferSyntax(context.SelectedTransfer);
     if(syntax==KD_TRANSFER_SYNTAX.UNKNOWN_TRANSFER_SYNTAX)throw new NotSupportedException("Unsupported negotiated transfer syntax.");
     if(message.Dataset!=null)message.Dataset.EncodeMain(dataset,false,syntax);
     else{
      if(!ds.LoadDS(message.DatasetPath!,true,true))throw new InvalidDataException(ds.LastError);
      // When the file already uses the negotiated transfer syntax, its bytes are copied raw from
      // the dataset's start position. Otherwise the loaded dataset is encoded again in the
      // negotiated syntax.
      if(ds.GetTransferSyntaxUID()==context.SelectedTransfer){using var source=new FileStream(message.DatasetPath!,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete);source.Position=ds.GetStreamStartPos();source.CopyTo(dataset,1<<16);}else ds.EncodeMain(dataset,false,syntax);
     }
     // The limit is checked after encoding, so an oversized dataset fails before any of its bytes
     // are sent.
     if(dataset.Length>MaximumDatasetBytes)throw new InvalidDataException("Outgoing dataset exceeds configured limit.");
     dataset.Position=0;
    },timeout.Token).ConfigureAwait(false);
   // The command set always goes before the dataset. Both use the same context id, which the
   // receiving side requires.
   await SendFragmentsAsync(network,command,message.ContextId,true,timeout.Token).ConfigureAwait(false);
   if(dataset!=null)await SendFragmentsAsync(network,dataset,message.ContextId,false,timeout.Token).ConfigureAwait(false);
   NotifyMessage(true,message);
  }catch{Dispose();throw;}
  finally{sendGate.Release();}
 }
 async Task SendFragmentsAsync(Stream network,Stream input,byte context,bool command,CancellationToken token){
  // A peer limit of 0 is treated as 64 KiB, and larger limits are capped at 64 KiB.
  int maxPayload=(int)Math.Min(Associate.PeerMaxPduLength==0?1u<<16:Associate.PeerMaxPduLength,1u<<16);if(maxPayload<8)throw new InvalidDataException("Peer PDU size is too small.");
  // The buffer leaves six bytes of room for the fragment header and is kept even. For example, a
  // peer limit of 16384 gives (16384-6)&~1 = 16378 bytes of data per PDU.
  byte[] buffer=new byte[(maxPayload-6)&~1];long last=Environment.TickCount64;if(!command)NotifyTransfer(0,input.Length);
  // The do-while form sends at least one PDU, so an empty input still produces a single fragment
  // marked last.
  do{
   int wanted=(int)Math.Min(buffer.Length,input.Length-input.Position);await input.ReadExactlyAsync(buffer.AsMemory(0,wanted),token).ConfigureAwait(false);
   await KDicomPDU.Data(context,command,input.Position==input.Length,buffer.AsSpan(0,wanted)).WriteAsync(network,token).ConfigureAwait(false);
   // Progress is reported for datasets only, at most once per 100 ms, and always at the end.
   if(!command&&(input.Position==input.Length||Environment.TickCount64-last>=100)){NotifyTransfer(input.Position,input.Length);last=Environment.TickCount64;}
  }while(input.Position<input.Length);
 }
 async Task<KDicomSOP?> ReceiveAsync(CancellationToken token){
  await receiveGate.WaitAsync(token).ConfigureAwait(false);
  using var command=new MemoryStream();KDicomSOP? message=null;FileStream? dataset=null;byte contextId=0;KDicomPres context=null!;
  try{
   while(true){
    if(pdvs.Count==0){
     using var timeout=Deadline(token);var pdu=await KDicomPDU.ReadAsync(Stream,(int)Associate.MaxPduLength,timeout.Token).ConfigureAwait(false);
     if(pdu.Type==4)NotifyPduData(pdu.Body.Length+6);
     // A release request is honoured only between messages: the code replies with type 6, marks
     // the association as ended and returns null to the caller.
     if(pdu.Type==5){if(command.Length>0||message!=null)throw new InvalidDataException("Release during an incomplete DIMSE message.");await SendControlAsync(new KDicomPDU(6,new byte[4]),token).ConfigureAwait(false);IsAssociated=false;return null;}
     if(pdu.Type==7)throw new IOException("Peer aborted DICOM association.");
     foreach(var decoded in pdu.ReadPDVs())pdvs.Enqueue(decoded);
    }
    var fragment=pdvs.Dequeue();context=Associate.GetPresentation(fragment.ContextId);if(!context.Accepted)throw new InvalidDataException("P-DATA on rejected presentation context.");
    // The first fragment fixes the context for the whole message, and a fragment on any other
    // context aborts the receive.
    if(contextId==0)contextId=fragment.ContextId;if(fragment.ContextId!=contextId)throw new InvalidDataException("Interleaved DIMSE context.");
    if(message==null){
     // Command bytes are limited to 1 MiB, and data fragments are refused until the command set is
     // complete.
     if(!fragment.Command||command.Length+fragment.Data.Length>(1<<20))throw new InvalidDataException("Invalid DIMSE command fragment.");
     // A message without a dataset is returned at once. Otherwise a temporary file is opened to
     // collect the data fragments that follow.
     command.Write(fragment.Data.Span);if(fragment.Last){message=KDicomSOP.DecodeCommandset(command.GetBuffer().AsSpan(0,(int)command.Length),contextId);ValidateClass(context,message);if(!message.IsResponse&&message.Command!=KD_DIMSE.C_CANCEL_RQ) CheckRole(context,false);if(!message.ExpectsDataset){var direct=message;message=null;NotifyMessage(false,direct);return direct;}dataset=TemporaryFile();}}
    else{
     if(fragment.Command||dataset==null||dataset.Length+fragment.Data.Length>MaximumDatasetBytes)throw new InvalidDataException("Invalid or oversized DIMSE dataset.");
     await dataset.WriteAsync(fragment.Data,token).ConfigureAwait(false);if(fragment.Last)break;}
   }
   await dataset!.FlushAsync(token).ConfigureAwait(false);
   var received=message.NewDataset();var receiveSyntax=received.GetTransferSyntax(context.SelectedTransfer);
   if(!received.LoadReceivedDataset(dataset,receiveSyntax))throw new InvalidDataException(received.LastError);
   // The temporary file passes to the message as ReceivedFile. Clearing the local variable stops
   // the finally block from deleting the file the caller now owns.
   message.ReceivedFile=dataset;dataset=null;var result=message;message=null;NotifyMessage(false,result);return result;
  }catch{Dispose();throw;}
  finally{message?.Dispose();dataset?.Dispose();receiveGate.Release();}
 }
 public async Task<KDicomSOP> ExecuteAsync(KDicomSOP request,Func<KDicomSOP,CancellationToken,Task>? pending=null,CancellationToken token=default){
  // Only requests are accepted here. A nested call from inside a RequestReceived handler does not
  // wait for the operation gate, which its outer loop already holds.
  if(request.IsResponse||request.Command==KD_DIMSE.C_CANCEL_RQ)throw new ArgumentException("Expected a request.");bool nested=dispatchDepth.Value>0;if(!nested)await operationGate.WaitAsync(token).ConfigureAwait(false);
  try{
   if(request.MessageId==0)request.MessageId=NextMessageId();await SendAsync(request,token).ConfigureAwait(false);
   while(true){
    var response=await ReceiveAsync(token).ConfigureAwait(false)??throw new IOException("Peer released before responding.");bool returned=false;
    try{
     // Requests the peer sends while this request is outstanding are handed to DispatchAsync, and
     // then waiting resumes.
     if(!response.IsResponse){await DispatchAsync(response,token).ConfigureAwait(false);continue;}
     // A matching response carries the same message id and context, and its command is the
     // request's command with bit 0x8000 set.
     if(response.MessageId!=request.MessageId||response.ContextId!=request.ContextId||(ushort)response.Command!=((ushort)request.Command|0x8000))throw new InvalidDataException("DIMSE response does not match outstanding request.");
     // Each pending response goes to the callback and is then disposed. Only the final response is
     // returned, and the caller owns it.
     if(response.IsPending){if(pending!=null)await pending(response,token).ConfigureAwait(false);continue;}
     returned=true;return response;
    }finally{if(!returned)response.Dispose();}
   }
  }catch{Dispose();throw;}
  finally{if(!nested)operationGate.Release();}
 }
 public async Task ServeAsync(CancellationToken token=default){
  await operationGate.WaitAsync(token).ConfigureAwait(false);
  try{
   while(IsAssociated){
    // A null from ReceiveAsync means the peer released the association, so serving ends normally.
    using var request=await ReceiveAsync(token).ConfigureAwait(false);if(request==null)return;
    if(request.IsResponse)throw new InvalidDataException("Unexpected response without an outstanding request.");
    await DispatchAsync(request,token).ConfigureAwait(false);
   }
  }catch{Dispose();throw;}
  finally{operationGate.Release();}
 }
 async Task DispatchAsync(KDicomSOP request,CancellationToken token){
  // A handler, when set, takes full charge of every request, including cancels and echoes. The
  // depth counter lets the handler call ExecuteAsync without deadlocking on the operation gate.
  if(RequestReceived!=null){dispatchDepth.Value=dispatchDepth.Value+1;try{await RequestReceived(this,request,token).ConfigureAwait(false);}finally{dispatchDepth.Value=dispatchDepth.Value-1;}return;}
  if(request.Command==KD_DIMSE.C_CANCEL_RQ)return;
  // With no handler set, an echo is answered with status 0 and every other request gets status
  // 0x0122.
  using var response=KDicomSOP.Response(request,request.Command==KD_DIMSE.C_ECHO_RQ?(ushort)0:(ushort)0x0122);
  await SendAsync(response,token).ConfigureAwait(false);
 }
 /// <summary>
 /// The cancel is sent on its own and does not wait for the operation gate, so it can go out while
 /// ExecuteAsync is waiting for responses.
 /// </summary>
 public Task CancelAsync(ushort messageId,byte contextId,CancellationToken token=default)=>SendAsync(new KDicomSOP{Command=KD_DIMSE.C_CANCEL_RQ,MessageId=messageId,ContextId=contextId},token);
 async Task SendControlAsync(KDicomPDU pdu,CancellationToken token){
  await sendGate.WaitAsync(token).ConfigureAwait(false);try{using var timeout=Deadline(token);await pdu.WriteAsync(Stream,timeout.Token).ConfigureAwait(false);}finally{sendGate.Release();}
 }
 public async Task ReleaseAsync(CancellationToken token=default){
  await operationGate.WaitAsync(token).ConfigureAwait(false);try{
   if(!IsAssociated)return;
   // After sending the release request, the code reads one PDU. If the peer sent its own release
   // request at the same time, the code answers it first and then expects the release reply.
   await SendControlAsync(new KDicomPDU(5,new byte[4]),token).ConfigureAwait(false);
   using var timeout=Deadline(token);var response=await KDicomPDU.ReadAsync(Stream,(int)Associate.MaxPduLength,timeout.Token).ConfigureAwait(false);
   if(response.Type==5){
    await SendControlAsync(new KDicomPDU(6,new byte[4]),token).ConfigureAwait(false);
    response=await KDicomPDU.ReadAsync(Stream,(int)Associate.MaxPduLength,timeout.Token).ConfigureAwait(false);
   }
   if(response.Type!=6)throw new InvalidDataException("Expected A-RELEASE response.");
  }finally{Dispose();operationGate.Release();}
 }
 public async Task AbortAsync(CancellationToken token=default){
  // Do not wait for the operation gate, which may still be held by a
  // pending receive.
  try{if(IsAssociated)await SendControlAsync(new KDicomPDU(7,new byte[4]),token).ConfigureAwait(false);}
  finally{Dispose();}
 }
 bool disposed;
 /// <summary>
 /// Dispose runs only once. Cancelling lifetime ends every pending deadline, so operations blocked
 /// on the stream stop.
 /// </summary>
 public void Dispose(){if(disposed)return;disposed=true;IsAssociated=false;lifetime.Cancel();client?.Dispose();Notify("Connection closed");}
 public ValueTask DisposeAsync(){Dispose();return ValueTask.CompletedTask;}
 public event Action<string>? Activity;
 public event Action<bool,KDicomSOP>? MessageTransferred;
 public event Action<long,long>? DatasetSending;
 public event Action<int>? PduDataReceived;
 /// <summary>
 /// Each subscriber is called separately so one exception cannot keep the rest of the invocation
 /// list from running.
 /// </summary>
 void NotifyPduData(int bytes){if(PduDataReceived!=null)foreach(Action<int> callback in PduDataReceived.GetInvocationList())Observe(()=>callback(bytes));}
 /// <summary>
 /// A subscriber that throws is written to the trace and skipped. The other subscribers still run,
 /// and the transfer goes on.
 /// </summary>
 static void Observe(Action action){try{action();}catch(Exception e){System.Diagnostics.Trace.WriteLine(e);}}
 void Notify(string text){if(Activity!=null)foreach(Action<string> callback in Activity.GetInvocationList())Observe(()=>callback(text));}
 void NotifyMessage(bool sending,KDicomSOP message){if(MessageTransferred!=null)foreach(Action<bool,KDicomSOP> callback in MessageTransferred.GetInvocationList())Observe(()=>callback(sending,message));}
 void NotifyTransfer(long bytes,long total){if(DatasetSending!=null)foreach(Action<long,long> callback in DatasetSending.GetInvocationList())Observe(()=>callback(bytes,total));}
 public Task<KDicomSOP> EchoAsync(CancellationToken token=default)=>ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.C_ECHO_RQ,AffectedClassUid="1.2.840.10008.1.1"},token:token);
 public async Task<KDicomSOP> StoreAsync(string path,string originAE="",ushort? originId=null,CancellationToken token=default){
  // The file is loaded once here only to read its class UID, instance UID and transfer syntax.
  // SendAsync loads it again when sending.
  using var ds=new KDicomDS();if(!ds.LoadDS(path,true,true,KD_TRANSFER_SYNTAX.TS_AUTO))throw new InvalidDataException(ds.LastError);
  string sop=ds.GetElement(8,0x0016)?.GetValueUI()??"";string instance=ds.GetElement(8,0x0018)?.GetValueUI()??"";
  if(sop.Length==0||instance.Length==0)throw new InvalidDataException("Storage requires SOP Class and Instance UID.");
  // A context whose negotiated syntax matches the file is preferred so the bytes can be sent
  // without re-encoding. Failing that, any accepted context for the class is used, and failing
  // that, ContextId 0 lets Context pick one by class UID.
  var selected=Associate.Presentations.FirstOrDefault(p=>p.Accepted&&p.AbstractSyntax==sop&&p.SelectedTransfer==ds.GetTransferSyntaxUID())
   ??Associate.Presentations.FirstOrDefault(p=>p.Accepted&&p.AbstractSyntax==sop);
  return await ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.C_STORE_RQ,AffectedClassUid=sop,AffectedInstanceUid=instance,Priority=0,ContextId=selected?.Id??0,DatasetPath=path,MoveOriginAE=originAE,MoveOriginMessageId=originId},token:token).ConfigureAwait(false);
 }
 /// <summary>
 /// Each matching result comes back as a pending response passed to the response callback. The
 /// returned value is the final response.
 /// </summary>
 public Task<KDicomSOP> FindAsync(KD_QR_ROOT root,KDicomDS query,Func<KDicomSOP,CancellationToken,Task>? response,CancellationToken token=default)=>
  ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.C_FIND_RQ,AffectedClassUid=KDicomNetworkUID.Query(root,KD_DIMSE.C_FIND_RQ),Priority=0,Dataset=query},response,token);
 public Task<KDicomSOP> GetAsync(KD_QR_ROOT root,KDicomDS query,Func<KDicomSOP,CancellationToken,Task>? progress=null,CancellationToken token=default)=>
  ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.C_GET_RQ,AffectedClassUid=KDicomNetworkUID.Query(root,KD_DIMSE.C_GET_RQ),Priority=0,Dataset=query},progress,token);
 public Task<KDicomSOP> MoveAsync(KD_QR_ROOT root,string destination,KDicomDS query,Func<KDicomSOP,CancellationToken,Task>? progress=null,CancellationToken token=default)=>
  ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.C_MOVE_RQ,AffectedClassUid=KDicomNetworkUID.Query(root,KD_DIMSE.C_MOVE_RQ),MoveDestination=destination,Priority=0,Dataset=query},progress,token);
 public Task<KDicomSOP> MppsCreateAsync(KDicomDS dataset,string instance,CancellationToken token=default)=>ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.N_CREATE_RQ,AffectedClassUid="1.2.840.10008.3.1.2.3.3",AffectedInstanceUid=instance,Dataset=dataset},token:token);
 public Task<KDicomSOP> MppsSetAsync(KDicomDS dataset,string instance,CancellationToken token=default)=>ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.N_SET_RQ,RequestedClassUid="1.2.840.10008.3.1.2.3.3",RequestedInstanceUid=instance,Dataset=dataset},token:token);
 public Task<KDicomSOP> StorageCommitmentAsync(KDicomDS dataset,CancellationToken token=default)=>
  ExecuteAsync(new KDicomSOP{Command=KD_DIMSE.N_ACTION_RQ,RequestedClassUid="1.2.840.10008.1.20.1",
   RequestedInstanceUid="1.2.840.10008.1.20.1.1",ActionType=1,Dataset=dataset},token:token);
}
}
