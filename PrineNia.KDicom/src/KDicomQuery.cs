/*
 * Loads a binary attribute dictionary into an array sorted by tag key and answers lookups by tag.
 * The file holds a 4-byte record count followed by fixed 148-byte records: two four-byte tags, a
 * 128-byte name, a 4-byte VR and two 32-bit multiplicity bounds. GetAttribute handles group
 * lengths and private groups first, then does a binary search, then falls back to masked repeating
 * entries. Default builds one shared instance lazily from dic.bin in the application's base
 * directory.
 */
using System;
using System.IO;
using System.Text;
namespace PrineNia.KDicom;
public sealed class KDicomQuery {
 static readonly Lazy<KDicomQuery> shared=new(()=>new());
 public static KDicomQuery Default=>shared.Value;
 readonly KD_ATTRIBUTE[] attributes;
 public int Count=>attributes.Length;
 /// <summary>
 /// Strings that parse but name no defined member, such as a bare number, also map to UN.
 /// </summary>
 public static KD_VR_ENUM ParseVR(string? value)=>Enum.TryParse<KD_VR_ENUM>(value,out var code)&&Enum.IsDefined(code)?code:KD_VR_ENUM.UN;
 public KD_VR_ENUM GetVRCode(string? value)=>ParseVR(value);
 public KDicomQuery():this(Path.Combine(AppContext.BaseDirectory,"dic.bin")) {}
 public KDicomQuery(string path) {
  using var file=File.OpenRead(path);using var reader=new BinaryReader(file,Encoding.UTF8);
  if(file.Length<4)throw new InvalidDataException("Invalid dic.bin header.");
  // Each record is 4+4+128+4+4+4 = 148 bytes, so two records need a file of exactly 300 bytes.
  var count=reader.ReadInt32();if(count<=0||file.Length!=4L+count*148L)throw new InvalidDataException("Invalid dic.bin record count or length.");
  attributes=new KD_ATTRIBUTE[count];
  for(var i=0;i<count;i++) {
   var tag=new KD_TAG(reader.ReadUInt16(),reader.ReadUInt16());
   var mask=new KD_TAG(reader.ReadUInt16(),reader.ReadUInt16());
   var name=ReadString(reader,128);var vr=ReadString(reader,4);
   // A VR of "RE" is stored as "UN".
   attributes[i]=new(tag,mask,name,vr=="RE"?"UN":vr,reader.ReadInt32(),reader.ReadInt32());
  }
  // The binary search in GetAttribute depends on this order.
  Array.Sort(attributes,(a,b)=>a.tag.Key.CompareTo(b.tag.Key));
 }
 static string ReadString(BinaryReader reader,int length) {
  // The name ends at the first zero byte, or uses all bytes if there is none.
  var data=reader.ReadBytes(length);var end=Array.IndexOf(data,(byte)0);return Encoding.UTF8.GetString(data,0,end<0?data.Length:end);
 }
 public KD_ATTRIBUTE GetAttribute(KD_TAG tag) {
  // Groups 0 and 1 are never looked up.
  if(tag.group<2)return Unknown("Private Element");
  if(tag.element==0)return new(tag,default,"Group Length","UL",1,1);
  // Odd groups count as private, except 0003, 0005, 0007 and FFFF, which still go through the
  // search.
  if((tag.group&1)!=0)switch(tag.group) {case 0x0003:case 0x0005:case 0x0007:case 0xffff:break;default:return Unknown("Private Element");}
  var left=0;var right=attributes.Length-1;
  while(left<=right) {
   var middle=left+((right-left)>>1);var item=attributes[middle];var compare=tag.Key.CompareTo(item.tag.Key);
   if(compare==0)return item;
   if(compare<0)right=middle-1;else left=middle+1;
  }
  // Repeating groups and elements (overlays 60xx, curves 50xx) are listed once with a mask of the
  // bits that must match, e.g. 6000-60FF as 6000 with mask FF00.
  foreach(var item in attributes)if(item.mask!=new KD_TAG(0xffff,0xffff)&&(tag.group&item.mask.group)==item.tag.group&&(tag.element&item.mask.element)==item.tag.element)return item;
  // Unknown results carry tag FFFF,FFFF rather than the requested tag.
  return Unknown("Unknown");
 }
 static KD_ATTRIBUTE Unknown(string name)=>new(new(0xffff,0xffff),default,name,"UN",0,0);
 /// <summary>
 /// Only the name "Unknown" is replaced by the fallback; "Private Element" is returned as it is.
 /// </summary>
 public string GetName(ushort group,ushort element,string fallback="Unknown")=>GetAttribute(new(group,element)).name is "Unknown" ? fallback : GetAttribute(new(group,element)).name;
}
