namespace PrineNia.Service;

/// <summary>
/// Progress states a service passes through.
/// </summary>
public enum ServiceState
{
    // 接続中
    Connecting,

    // 実行中
    Running,

    // 完了
    Completed,

    // キャンセルが実行された
    Cancelled,

    // 失敗
    Failed,
}
