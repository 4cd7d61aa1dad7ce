using System.Windows;
namespace PrineNia.Imaging;
/// <summary>Frozen state for one print item.
/// 單一列印項目凍結後的狀態</summary>
internal sealed record PrintImage(EnImage Image,int Frame,DicomMetadata Metadata,WindowLevel Window,ImageTransformState Transform,AnnotationCollection Annotations,Size Viewport,int Index);
