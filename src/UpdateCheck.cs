namespace PeltaFen;

/// <summary>
/// 手動更新檢查結果(供設定視窗顯示):失敗 / 還是最新版 / 有新版可下載。
/// </summary>
internal enum UpdateCheck { Failed, UpToDate, Available }
