/*
 * Builds and parses association request (type 1) and accept (type 2) PDUs from a list of
 * presentation contexts. A caller adds contexts with AddPresentation and calls Encode(true) to
 * produce the request. The peer's reply goes through DecodeAccept, which fills in each context's
 * result, selected transfer syntax and roles in place, and GetPID can then find an accepted
 * context for a SOP. On the other side, DecodeRequest builds a fresh instance from a received
 * request, and Encode(false) writes the reply from those same contexts.
 */
using System.Buffers.Binary;
using System.IO;
namespace PrineNia.KDicom;
public sealed class KDicomAssociate {
 public string Calling { get; set; } = "PRINENIA";
 public string Called { get; set; } = "ANY-SCP";
 public string ApplicationContext { get; private set; } = "1.2.840.10008.3.1.1.1";
 /// <summary>
 /// Our own limit, sent in the 0x51 item; Encode rejects values outside 1024–16777216.
 /// </summary>
 public uint MaxPduLength { get; set; } = 65536;
 /// <summary>
 /// Replaced when a decoded PDU carries a 0x51 item, and Decode fails without one, so after a
 /// successful decode it holds the peer's value.
 /// </summary>
 public uint PeerMaxPduLength { get; private set; } = 16384;
 public string PeerImplementation { get; private set; } = "";
 public List<KDicomPres> Presentations { get; } = [];
 public KDicomPres AddPresentation(string sop,params string[] transfers) {
  if(Presentations.Count>=128)throw new InvalidOperationException("At most 128 presentation contexts are permitted.");
  // Picks the lowest odd ID from 1 to 255 that is not in use, e.g. with 1 and 5 taken it returns
  // 3; the count check above guarantees one is free.
  var id=Enumerable.Range(0,128).Select(i=>(byte)(i*2+1)).First(i=>Presentations.All(p=>p.Id!=i));
  // With no transfer syntaxes given, the context offers two fixed defaults.
  var p=new KDicomPres(id,sop,transfers.Length==0?["1.2.840.10008.1.2.1","1.2.840.10008.1.2"]:transfers);
  Presentations.Add(p);return p;
 }
 public KDicomPres GetPresentation(byte id)=>Presentations.FirstOrDefault(p=>p.Id==id)??throw new InvalidDataException("Unknown presentation context.");
 /// <summary>
 /// Returns 0 when no accepted context has this SOP; 0 cannot be a real ID because IDs are odd.
 /// </summary>
 public byte GetPID(string sop)=>Presentations.FirstOrDefault(p=>p.Accepted && p.AbstractSyntax==sop)?.Id??0;
 internal KDicomPDU Encode(bool request) {
  if(MaxPduLength<1024 || MaxPduLength>16777216) throw new ArgumentOutOfRangeException(nameof(MaxPduLength));
  // IDs must be unique because the peer answers each context by its ID.
  int n=Presentations.Count;if(n==0 || n>128 || Presentations.Select(p=>p.Id).Distinct().Count()!=Presentations.Count)throw new InvalidDataException("Invalid presentation contexts.");
  using var b=new MemoryStream();
  // Fixed header: version 1, two reserved bytes, 16-byte called and calling AE titles, then 32
  // zero bytes, 68 bytes in all, which is the offset where Decode starts reading items.
  KDicomPDU.U16(b,1);KDicomPDU.U16(b,0);WriteAE(b,Called);WriteAE(b,Calling);b.Write(new byte[32]);
  KDicomPDU.Item(b,0x10,Text(ApplicationContext));
  foreach(var p in Presentations){
   if(p.Id==0 || (p.Id&1)==0)throw new InvalidDataException("Context IDs must be odd.");
   // Item bytes: ID, reserved, result (0 in a request), reserved.
   using var pc=new MemoryStream();pc.Write([p.Id,0,request?(byte)0:p.Result,0]);
   // A request lists the abstract syntax and every offered transfer syntax; a reply carries one
   // transfer syntax, either the selected one or, if rejected, the first offered.
   if(request){
    KDicomPDU.Item(pc,0x30,Text(p.AbstractSyntax));if(p.TransferSyntaxes.Count==0)throw new InvalidDataException("Missing transfer syntax.");
    foreach(var ts in p.TransferSyntaxes)KDicomPDU.Item(pc,0x40,Text(ts));
   } else KDicomPDU.Item(pc,0x40,Text(p.Accepted?p.SelectedTransfer:p.TransferSyntaxes.First()));
   KDicomPDU.Item(b,request?(byte)0x20:(byte)0x21,pc.ToArray());
  }
  using var ul=new MemoryStream();
  using (var m=new MemoryStream()){KDicomPDU.U32(m,MaxPduLength);KDicomPDU.Item(ul,0x51,m.ToArray());}
  KDicomPDU.Item(ul,0x52,Text("2.25.171366572244992224698996175958892041811"));KDicomPDU.Item(ul,0x55,Text("PRINENIA_WPF"));
  // A request sends a role item only for contexts whose roles differ from the SCU-only default; a
  // reply answers only the roles the peer proposed. Each abstract syntax gets at most one item,
  // taken from its first context.
  foreach(var p in Presentations.Where(p=>request?(p.ScpRole||!p.ScuRole):p.RoleProposed).DistinctBy(p=>p.AbstractSyntax)){
   // Layout: 2-byte UID length, UID, then the SCU and SCP flag bytes.
   using var s=new MemoryStream();var uid=Text(p.AbstractSyntax);KDicomPDU.U16(s,(ushort)uid.Length);s.Write(uid);s.WriteByte(p.ScuRole?(byte)1:(byte)0);s.WriteByte(p.ScpRole?(byte)1:(byte)0);KDicomPDU.Item(ul,0x54,s.ToArray());
  }
  KDicomPDU.Item(b,0x50,ul.ToArray());return new(request?(byte)1:(byte)2,b.ToArray());
 }
 internal static KDicomAssociate DecodeRequest(KDicomPDU pdu){var a=new KDicomAssociate();a.Decode(pdu,true);return a;}
 internal void DecodeAccept(KDicomPDU pdu)=>Decode(pdu,false);
 private void Decode(KDicomPDU pdu,bool request) {
  // Rejects a wrong PDU type, a body shorter than the 68-byte header, or a version field with bit
  // 0 clear.
  if(pdu.Type!=(request?1:2)||pdu.Body.Length<68||(BinaryPrimitives.ReadUInt16BigEndian(pdu.Body)&1)==0)throw new InvalidDataException("Invalid association PDU or protocol version.");
  // AE titles are read only from a request; a reply leaves this instance's own values.
  if(request){Called=ReadText(pdu.Body.AsSpan(4,16));Calling=ReadText(pdu.Body.AsSpan(20,16));}
  // ids detects repeated context IDs; roles holds role items by abstract syntax until every
  // context is known.
  var ids=new HashSet<byte>();bool app=false,size=false;Dictionary<string,(bool Scu,bool Scp)> roles=[];
  foreach(var(t,v) in KDicomPDU.Items(pdu.Body,68)) {
   if(t==0x10){if(app)throw new InvalidDataException("Duplicate application context.");ApplicationContext=ReadText(v);app=true;}
   else if(t==(request?0x20:0x21)){
    // The ID must be odd, non-zero and not seen before in this PDU.
    if(v.Length<4||v[0]==0||(v[0]&1)==0||!ids.Add(v[0]))throw new InvalidDataException("Invalid presentation context.");string abstractSyntax="";List<string> transfers=[];
    foreach(var(st,sv) in KDicomPDU.Items(v,4)) if(st==0x30){if(abstractSyntax.Length>0)throw new InvalidDataException("Duplicate abstract syntax.");abstractSyntax=ReadText(sv);}else if(st==0x40)transfers.Add(ReadText(sv));
    // A request context needs an abstract syntax and at least one transfer syntax. In a reply, the
    // ID must match a proposed context and the result must be 0–4, and an accepted context must
    // name exactly one of the offered syntaxes.
    if(request){if(abstractSyntax.Length==0||transfers.Count==0)throw new InvalidDataException("Missing abstract or transfer syntax.");Presentations.Add(new KDicomPres(v[0],abstractSyntax,transfers.ToArray()));}
    else {var p=GetPresentation(v[0]);if(v[2]>4)throw new InvalidDataException("Invalid context result.");p.Result=v[2];if(p.Accepted && (transfers.Count!=1 || !p.TransferSyntaxes.Contains(transfers[0])))throw new InvalidDataException("Peer selected an unoffered transfer syntax.");p.SelectedTransfer=p.Accepted?transfers[0]:"";}
   } else if(t==0x50){
    foreach(var(st,sv) in KDicomPDU.Items(v,0)){
     // Exactly one 4-byte maximum length item is allowed.
     if(st==0x51){if(sv.Length!=4||size)throw new InvalidDataException("Invalid maximum PDU length.");PeerMaxPduLength=BinaryPrimitives.ReadUInt32BigEndian(sv);size=true;}
     else if(st==0x52)PeerImplementation=ReadText(sv);
     else if(st==0x54){
      // The length field must equal the sub-item size minus 4, and both flags must be 0 or 1; e.g.
      // a 10-byte sub-item needs a length of 6.
      if(sv.Length<4)throw new InvalidDataException("Invalid role selection.");int n=BinaryPrimitives.ReadUInt16BigEndian(sv);if(n+4!=sv.Length||sv[^2]>1||sv[^1]>1)throw new InvalidDataException("Invalid role selection.");
      if(!roles.TryAdd(ReadText(sv.AsSpan(2,n)),(sv[^2]!=0,sv[^1]!=0)))throw new InvalidDataException("Duplicate role selection.");
     }
    }
   }
  }
  // IDs are unique and each reply ID must match a proposed context, so equal counts mean every
  // proposed context was answered.
  if(!app || ApplicationContext!="1.2.840.10008.3.1.1.1" || !size || ids.Count==0 || (!request && ids.Count!=Presentations.Count))throw new InvalidDataException("Incomplete or unsupported association.");
  foreach(var p in Presentations) {
   // Roles are applied only after all items are read, so item order does not matter. A reply may
   // not grant a role that was not offered. Contexts without a role item fall back to SCU only.
   if(roles.TryGetValue(p.AbstractSyntax,out var r)){if(!request&&((r.Scu&&!p.ScuRole)||(r.Scp&&!p.ScpRole)))throw new InvalidDataException("Peer accepted an unoffered role.");p.ScuRole=r.Scu;p.ScpRole=r.Scp;p.RoleProposed=true;}
   else{p.ScuRole=true;p.ScpRole=false;}
  }
 }
 /// <summary>
 /// Protocol strings must be 1–64 printable ASCII characters, space through tilde.
 /// </summary>
 private static byte[] Text(string text)=>text.Length==0||text.Length>64||text.Any(c=>c<' '||c>'~')?throw new InvalidDataException("Invalid DICOM protocol text."):System.Text.Encoding.ASCII.GetBytes(text);
 /// <summary>
 /// Space-padded to the fixed 16-byte field; backslash is also refused.
 /// </summary>
 private static void WriteAE(Stream stream,string text){if(text.Length==0||text.Length>16||text.Any(c=>c<' '||c>'~'||c=='\\'))throw new InvalidDataException("AE Title must contain 1–16 ASCII characters.");stream.Write(System.Text.Encoding.ASCII.GetBytes(text.PadRight(16)));}
 /// <summary>
 /// Strips the trailing space and NUL padding of fixed fields.
 /// </summary>
 private static string ReadText(ReadOnlySpan<byte> bytes)=>System.Text.Encoding.ASCII.GetString(bytes).TrimEnd(' ','\0');
}
