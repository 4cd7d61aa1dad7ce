namespace PrineNia.Settings
{
    /// <summary>
    /// ウィンドウの位置を表す構造体
    /// </summary>
    public readonly record struct WindowBounds(int Left, int Top, int Right, int Bottom);
}
