namespace PrineNia.Settings
{
    /// <summary>
    /// Action run while dragging the mouse; Default is the normal behaviour.
    /// </summary>
    public enum MouseDragAction
    {
        Default,        // 既定

        Window,         // WW/WL

        Zoom,           // ズーム

        Pan,            // パン

        Magnify,        // マグニファイヤー

        FastScroll,     // 高速スクロール

        SyncScroll,     // 同期スクロール

        CopyClipboard   // クリップボードへコピー
    }
}
