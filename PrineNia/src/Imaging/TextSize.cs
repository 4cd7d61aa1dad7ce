namespace PrineNia.Imaging;

/// <summary>
/// Size class of a new text annotation, chosen from the Text menu.
/// </summary>
public enum TextSize
{
    Small,

    Medium,

    Large
}
