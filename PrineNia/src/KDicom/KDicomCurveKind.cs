/*
 * Lists six curve kinds, numbered zero to five in order.
 */
namespace PrineNia.KDicom;


public enum KDicomCurveKind
{
    Linear,
    Log,
    Exp,
    Sigmoid,
    Gamma,
    DicomSigmoid,
}
