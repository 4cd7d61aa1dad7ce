namespace Peldevio.Startup
{
    /// <summary>
    /// Viewer 初期化時に必要な表示選好値を取得する契約です。
    /// </summary>
    public interface IStartupSettings
    {
        /// <summary>
        /// モニター数を取得します。
        /// </summary>
        int GetPrefGeneralMonitorCount();

        /// <summary>
        /// ワイドビューの設定を取得します。
        /// </summary>
        bool GetWideView();
    }
}
