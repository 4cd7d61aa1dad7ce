/*
 * Wraps a list of native elements as a dataset, looks elements up by tag, and turns their raw
 * bytes into strings or typed values. Each dataset carries a text encoding that Values uses to
 * decode text. Sequence items inherit their parent's encoding unless they hold their own character
 * set element.
 */
using System.Text;
namespace PrineNia.KDicom;
/// <summary>Invalid or inaccessible native DICOM dataset.</summary>
public sealed class KDicomDataException : Exception { public KDicomDataException(string message) : base(message) { } }
/// <summary>DICOM sequence.</summary>
public sealed record KDicomSequence(IReadOnlyList<KDicomDataset> Items);
/// <summary>Complete native dataset tree.</summary>
public sealed class KDicomDataset {
 private readonly Encoding encoding;internal KDicomDS Source { get; } = null!;public IReadOnlyList<KDicomElement> Elements { get; } = [];public KD_TRANSFER_SYNTAX TransferSyntax=>Source.TransferSyntax;
 /// <summary>
 /// The encoding comes from the parent, or else from the source, and tag (0008,0005) in this
 /// dataset overrides both through KDicomDS.CharsetEncoding.
 /// </summary>
 internal KDicomDataset(KDicomDS source,IReadOnlyList<KDicomElement> elements,Encoding? inherited=null){Source=source;Elements=elements;encoding=inherited??source.TextEncoding;if(Find(new KDicomTag(8,5))is{} v)encoding=KDicomDS.CharsetEncoding(Encoding.ASCII.GetString(v.GetValue()).TrimEnd('\0',' '));}
 /// <summary>
 /// Linear scan; if a tag repeats, the first element wins.
 /// </summary>
 public KDicomElement? Find(KDicomTag tag)=>Elements.FirstOrDefault(e=>e.GetTag()==tag.Native);
 public bool Contains(KDicomTag tag)=>Find(tag)!=null;
 public bool HasPixelData=>Contains(KDicomTag.PixelData)||Contains(KDicomTag.FloatPixelData)||Contains(KDicomTag.DoubleFloatPixelData);
 /// <summary>
 /// A missing or non-SQ element gives false and an empty sequence; each item becomes a dataset that
 /// shares this encoding.
 /// </summary>
 public bool TryGetSequence(KDicomTag tag,out KDicomSequence sequence){var e=Find(tag);sequence=new KDicomSequence(e?.GetVR()==KD_VR_ENUM.SQ?e.Children.Select(i=>new KDicomDataset(Source,i.Children,encoding)).ToArray():[]);return e?.GetVR()==KD_VR_ENUM.SQ;}
 public KDicomSequence GetSequence(KDicomTag tag)=>TryGetSequence(tag,out var s)?s:throw new KDicomDataException("Missing sequence.");
 /// <summary>
 /// Binary VRs give an empty string, and multiple values are joined with backslashes.
 /// </summary>
 public string GetString(KDicomTag tag)=>string.Join("\\",Values(Find(tag)??throw new KDicomDataException("Missing tag.")));
 public T GetSingleValue<T>(KDicomTag tag)=>this.TryGetValues<T>(tag,out var v)&&v.Length>0?v[0]:throw new KDicomDataException("Missing or invalid value.");
 public T GetSingleValueOrDefault<T>(KDicomTag tag,T fallback)=>this.TryGetValues<T>(tag,out var v)&&v.Length>0?v[0]:fallback;
 /// <summary>
 /// Fails on a missing, empty or nested element. If any single value fails to convert, values stays
 /// empty and the method returns false.
 /// </summary>
 public bool TryGetValues<T>(KDicomTag tag,out T[] values){values=[];var e=Find(tag);if(e==null||e.GetLength()==0||e.Children.Count>0)return false;try{values=Values(e).Select(v=>(T)Convert.ChangeType(v,typeof(T),System.Globalization.CultureInfo.InvariantCulture)!).ToArray();return true;}catch(Exception ex)when(ex is FormatException or OverflowException or InvalidCastException or ArgumentException){return false;}}
 internal string[] Values(KDicomElement e){var vr=e.GetchVR();if(vr is "SQ" or "OB" or "OW" or "OF" or "OD" or "OL" or "OV" or "UN")return [];
  // The count is length divided by element size, so trailing bytes are dropped; e.g. a 20-byte FD
  // yields 2 values. AT prints as hex (group,element).
  if(vr is "US" or "SS" or "UL" or "SL" or "FL" or "FD" or "AT" or "SV" or "UV"){int size=(vr=="US"||vr=="SS")?2:(vr=="FD"||vr=="SV"||vr=="UV")?8:4;var result=new string[(int)e.GetLength()/size];for(int i=0;i<result.Length;i++){object v=vr switch{"US"=>e.GetValueUS(i),"SS"=>e.GetValueSS(i),"UL"=>e.GetValueUL(i),"SL"=>e.GetValueSL(i),"FL"=>e.GetValueFL(i),"FD"=>e.GetValueFD(i),"AT"=>$"({e.GetValueAT(i).group:X4},{e.GetValueAT(i).element:X4})","SV"=>e.IsBigEndian?System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(e.GetValue().Slice(i*8,8)):System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(e.GetValue().Slice(i*8,8)),_=>e.IsBigEndian?System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(e.GetValue().Slice(i*8,8)):System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(e.GetValue().Slice(i*8,8))};result[i]=Convert.ToString(v,System.Globalization.CultureInfo.InvariantCulture)??"";}return result;}
  // LT, ST, UT and UR stay a single value; other VRs split on backslash, so A\B gives two values.
  var text=KDicomDS.DecodeText(e.GetValue(),encoding).TrimEnd('\0',' ');return vr is "LT" or "ST" or "UT" or "UR"?[text]:text.Split('\\');
 }
}
