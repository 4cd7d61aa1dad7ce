namespace PrineNia.Settings
{
    /// <summary>
    /// Action run on a mouse click; Default is the normal behaviour.
    /// </summary>
    public enum MouseClickAction
    {
        Default,        // 既定

        Inverse,        // 色反転

        RotateLeft,     // 左回り90度回転

        RotateRight,    // 右回り90度回転

        FlipV,          // 上下反転

        FlipH,          // 左右反転

        Distance,       // 距離測定

        Select,         // 選択
    }
}
