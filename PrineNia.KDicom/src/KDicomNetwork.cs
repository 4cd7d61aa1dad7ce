/*
 * Implements the framing layer of a DICOM network connection. KDicomNetworkUID names the service
 * and transfer syntax UIDs. KDicomPDU reads and writes protocol data units as a 6-byte header
 * followed by a body, builds P-DATA units and splits them into KDicomPDV values. It also writes
 * and reads the type-length association items nested inside those bodies. KDicomPres describes one
 * presentation context: its id, abstract syntax, proposed transfer syntaxes and roles, plus a
 * Result and SelectedTransfer that only code in this assembly can set.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PrineNia.KDicom
{
    public static class KDicomNetworkUID
    {
        public const string Application = "1.2.840.10008.3.1.1.1";
        public const string Verification = "1.2.840.10008.1.1";
        public const string ImplicitLittle = "1.2.840.10008.1.2";
        public const string ExplicitLittle = "1.2.840.10008.1.2.1";
        public const string Implementation = "2.25.171366572244992224698996175958892041811";
        public const string Worklist = "1.2.840.10008.5.1.4.31";
        public const string Mpps = "1.2.840.10008.3.1.2.3.3";
        public const string Commitment = "1.2.840.10008.1.20.1";
        public const string CommitmentInstance = "1.2.840.10008.1.20.1.1";
        public const string GrayscalePrint = "1.2.840.10008.5.1.1.9";
        public const string FilmSession = "1.2.840.10008.5.1.1.1";
        public const string FilmBox = "1.2.840.10008.5.1.1.2";
        public const string ImageBox = "1.2.840.10008.5.1.1.4";
        public const string Printer = "1.2.840.10008.5.1.1.16";
        public const string PrinterInstance = "1.2.840.10008.5.1.1.17";

        /// <summary>
        /// Worklist root with C-FIND maps to the worklist class. Any other pair is built from two
        /// digits: STUDY_ROOT with C_MOVE_RQ gives 1.2.840.10008.5.1.4.1.2.2.2. Worklist root with
        /// any other command falls to the root switch default and throws.
        /// </summary>
        public static string Query(KD_QR_ROOT root,KD_DIMSE command)=>root==KD_QR_ROOT.MODALITY_WORKLIST_ROOT&&command==KD_DIMSE.C_FIND_RQ?Worklist:$"1.2.840.10008.5.1.4.1.2.{root switch{KD_QR_ROOT.PATIENT_ROOT=>1,KD_QR_ROOT.STUDY_ROOT=>2,KD_QR_ROOT.PATIENT_STUDY_ONLY_ROOT=>3,_=>throw new ArgumentOutOfRangeException(nameof(root))}}.{command switch{KD_DIMSE.C_FIND_RQ=>1,KD_DIMSE.C_MOVE_RQ=>2,KD_DIMSE.C_GET_RQ=>3,_=>throw new ArgumentOutOfRangeException(nameof(command))}}";
    }

    public sealed record KDicomPDU(byte Type,byte[] Body)
    {
        /// <summary>
        /// 16 MiB (16,777,216 bytes) caps every PDU body, even when a caller passes a larger limit.
        /// </summary>
        public const int HardLimit=16 << 20;
        public static async Task<KDicomPDU> ReadAsync(Stream stream,int limit,CancellationToken token=default)
        {
            // The header is a type byte, a reserved byte and a big-endian 32-bit body length at
            // offset 2. Both checks run before the body buffer is allocated, so an oversized
            // length fails without allocating.
            var h=new byte[6];await stream.ReadExactlyAsync(h,token).ConfigureAwait(false);
            var n=BinaryPrimitives.ReadUInt32BigEndian(h.AsSpan(2));
            if(h[0]is<1 or >7||n>Math.Min(limit,HardLimit))throw new InvalidDataException("Invalid or oversized DICOM PDU.");
            // Types 3, 5, 6 and 7 have fixed 4-byte bodies; any other length for them is rejected.
            if(h[0]is 3 or 5 or 6 or 7&&n!=4)throw new InvalidDataException("Invalid control PDU length.");
            var b=new byte[(int)n];await stream.ReadExactlyAsync(b,token).ConfigureAwait(false);return new KDicomPDU(h[0],b);
        }
        public async Task WriteAsync(Stream stream,CancellationToken token=default)
        {
            // The reserved header byte stays zero.
            if (Body.Length>HardLimit)throw new InvalidDataException("Oversized DICOM PDU.");var h=new byte[6];h[0]=Type;BinaryPrimitives.WriteUInt32BigEndian(h.AsSpan(2),(uint)Body.Length);
            await stream.WriteAsync(h,token).ConfigureAwait(false);await stream.WriteAsync(Body,token).ConfigureAwait(false);
        }
        /// <summary>
        /// The item length counts the context byte and flag byte plus the payload, so a 10-byte
        /// payload gives length 12 and a 16-byte body. Flag bit 0 marks a command fragment and bit
        /// 1 marks the last fragment.
        /// </summary>
        public static KDicomPDU Data(byte context,bool command,bool last,ReadOnlySpan<byte> bytes){var b=new byte[bytes.Length+6];BinaryPrimitives.WriteUInt32BigEndian(b,(uint)(bytes.Length+2));b[4]=context;b[5]=(byte)((command?1:0)|(last?2:0));bytes.CopyTo(b.AsSpan(6));return new(4,b);}
        public IReadOnlyList<KDicomPDV> ReadPDVs()
        {
            if(Type!=4||Body.Length==0)throw new InvalidDataException("Expected P-DATA.");var r=new List<KDicomPDV>();
            for(var p=0;p<Body.Length;){
                if(Body.Length-p<6)throw new InvalidDataException("Truncated PDV.");var n=BinaryPrimitives.ReadUInt32BigEndian(Body.AsSpan(p));
                // n must cover at least the context and flag bytes and fit in what remains after
                // its own 4-byte length field.
                if(n<2||n>Body.Length-p-4)throw new InvalidDataException("Invalid PDV length.");var c=Body[p+4];var f=Body[p+5];
                // Context ids must be odd and nonzero, and only the two low flag bits may be set.
                if(c==0||(c&1)==0||(f&~3)!=0)throw new InvalidDataException("Invalid PDV context or flags.");
                // Each PDV's Data is a slice over Body, not a copy, so changes to Body show
                // through it.
                r.Add(new(c,(f&1)!=0,(f&2)!=0,Body.AsMemory(p+6,(int)n-2)));p+=4+(int)n;
            }
            return r;
        }
        internal static void U16(Stream s,ushort n){Span<byte>b=stackalloc byte[2];BinaryPrimitives.WriteUInt16BigEndian(b,n);s.Write(b);}
        internal static void U32(Stream s,uint n){Span<byte>b=stackalloc byte[4];BinaryPrimitives.WriteUInt32BigEndian(b,n);s.Write(b);}
        /// <summary>
        /// An item is a type byte, a zero byte, a 16-bit big-endian length and the bytes, so bodies
        /// over 65535 bytes cannot be encoded.
        /// </summary>
        internal static void Item(Stream s,byte type,byte[] bytes){if(bytes.Length>65535)throw new InvalidDataException("Association item too large.");s.WriteByte(type);s.WriteByte(0);U16(s,(ushort)bytes.Length);s.Write(bytes);}
        /// <summary>
        /// Items are yielded lazily, so a malformed item throws only when enumeration reaches it.
        /// offset lets the caller skip fixed fields that come before the items. Each yielded body
        /// is a copy.
        /// </summary>
        internal static IEnumerable<(byte Type,byte[] Body)> Items(byte[] bytes,int offset=0)
        {
            while(offset<bytes.Length)
            {
                if(bytes.Length-offset<4)throw new InvalidDataException("Truncated association item.");var n=BinaryPrimitives.ReadUInt16BigEndian(bytes.AsSpan(offset+2));
                if(n>bytes.Length-offset-4)throw new InvalidDataException("Invalid association item length.");
                yield return (bytes[offset],bytes.AsSpan(offset+4,n).ToArray());offset+=4+n;
            }
        }
    }
    public sealed record KDicomPDV(byte ContextId,bool Command,bool Last,ReadOnlyMemory<byte> Data);

    public sealed class KDicomPres
    {
        public KDicomPres(byte id,string abstractSyntax,params string[] transfers)
        {Id=id;AbstractSyntax=abstractSyntax;TransferSyntaxes=transfers.ToList();Result=255;SelectedTransfer="";ScuRole=true;}
        public byte Id{get;}public string AbstractSyntax{get;}public List<string>TransferSyntaxes{get;}
        public byte Result{get;internal set;}public string SelectedTransfer{get;internal set;}
        public bool ScuRole{get;set;}public bool ScpRole{get;set;}internal bool RoleProposed{get;set;}
        /// <summary>
        /// Duplicate UIDs are ignored, so the proposal order stays as first added.
        /// </summary>
        public bool Accepted=>Result==0;public void AddTransfer(string uid){if(!TransferSyntaxes.Contains(uid))TransferSyntaxes.Add(uid);}
    }
}
