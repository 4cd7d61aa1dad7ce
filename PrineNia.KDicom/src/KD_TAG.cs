/*
 * Tag pair; Key packs it, so (0x0028,0x0010) becomes 0x00280010.
 */
namespace PrineNia.KDicom;
public readonly record struct KD_TAG(ushort group, ushort element) { internal uint Key=>(uint)group<<16|element; }
