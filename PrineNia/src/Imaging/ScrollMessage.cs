namespace PrineNia.Imaging;

/// <summary>
/// One synchronised scroll step sent from a view to the views of the other PrineNia windows:
/// the source view's image columns, page size and sync group, the scroll start, offset and
/// movement, and the metadata of the scrolled frame.
/// </summary>
public sealed record ScrollMessage(
    int Columns,
    int PageSize,
    int Group,
    int Start,
    int Offset,
    int Movement,
    DicomMetadata Metadata);
