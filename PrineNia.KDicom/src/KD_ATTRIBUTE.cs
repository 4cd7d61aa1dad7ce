/*
 * Holds one dictionary entry: tag, match mask, name, VR and minimum and maximum VM.
 */
namespace PrineNia.KDicom;
public readonly record struct KD_ATTRIBUTE(KD_TAG tag,KD_TAG mask,string name,string VR,int minVM,int maxVM);
