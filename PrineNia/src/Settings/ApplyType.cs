namespace PrineNia.Settings;


/// <summary>
/// Scope of views that a changed setting is applied to.
/// </summary>
public enum ApplyType
{
    Active,     // 選択中のビュー
    Select,     // 選択中のビューケース
    Series,     // シリーズ
    Study,      // スタディ
    All,        // 全て
    View,       // 選択ビュー起点
    ViewSelect, //選択ビューケース起点
    None,       // なし
}
