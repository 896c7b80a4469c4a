/*
 * Builds the immutable status records the agent shows in the tray, each pairing a Kind string with
 * a message, an IsImportant flag and an AgentNotificationKind, and also holds two pure functions
 * that build the Japanese notification text. The factories are where each Kind string is paired
 * with its flags, so callers pick a factory rather than writing raw strings. Because this is a
 * record, two statuses are equal when all four values match, so Error and SyncFailed with the same
 * message cannot be told apart. LotwUploadedMessage treats a null exit code like a nonzero one and
 * picks the partial-exclusion wording.
 */
namespace DalriRix.Agent;

/// <summary>
/// tray に表示する状態の表現。
/// Idle / Syncing / Warning / Error は同期処理の状態を表し、
/// HamlogWriteSucceeded / HamlogWriteDeferred は書き込み側の結果を表す。
///
/// IsImportant=true は「目に留めてほしい状態」を意味し、この状態は toast 通知の*候補*になる。
/// 候補であることは、実際に通知を出すことを意味しない。
/// </summary>
internal sealed record AgentStatus(
    string Kind,
    string Message,
    bool IsImportant = false,
    AgentNotificationKind NotificationKind = AgentNotificationKind.None)
{
    #region 構築ヘルパー

    /// <summary>
    /// Idle and Working set neither IsImportant nor a notification kind, so they only change what
    /// the tray shows.
    /// </summary>
    public static AgentStatus Idle(string message) => new("idle", message);

    public static AgentStatus Working(string message) => new("syncing", message);

    /// <summary>
    /// Warning, Error, SyncFailed and HamlogActionRequired are the factories that set IsImportant.
    /// AdifImported and LotwUploaded reuse the "idle" kind but still carry their own notification
    /// kind.
    /// </summary>
    public static AgentStatus Warning(string message) => new(
        "warning",
        message,
        IsImportant: true,
        NotificationKind: AgentNotificationKind.SyncFailure);

    public static AgentStatus Error(string message) => new(
        "error",
        message,
        IsImportant: true,
        NotificationKind: AgentNotificationKind.SyncFailure);

    /// <summary>
    /// HAMLOGワーカーが再試行上限を超えて、最終的に失敗したジョブを記録したときに出す。
    /// ユーザーが注視すべき状態として通知候補とする。
    /// </summary>
    public static AgentStatus SyncFailed(string message) => new(
        "error",
        message,
        IsImportant: true,
        NotificationKind: AgentNotificationKind.SyncFailure);

    /// <summary>
    /// HAMLOGへの書き込みが成功したことを報告する。
    /// AgentNotificationKind.HamlogWriteSuccess を載せる。重要通知ではない。
    /// </summary>
    public static AgentStatus HamlogWriteSucceeded(string message) => new(
        "hamlog-written",
        message,
        NotificationKind: AgentNotificationKind.HamlogWriteSuccess);

    /// <summary>
    /// HAMLOGへのログ書き込みができず、ユーザーの対応が必要なことを報告する。
    /// 要対応状態として重要通知に載せる。
    /// </summary>
    public static AgentStatus HamlogActionRequired(string message) => new(
        "action-required",
        message,
        IsImportant: true,
        NotificationKind: AgentNotificationKind.HamlogActionRequired);

    /// <summary>
    /// HAMLOGへの書き込みを保留したことを報告する（一時的な状態であり通知条件ではない）。
    /// </summary>
    public static AgentStatus HamlogWriteDeferred(string message) => new(
        "waiting",
        message,
        NotificationKind: AgentNotificationKind.None);

    /// <summary>
    /// 交信を取り込んだことを報告する。重要通知ではない。
    /// </summary>
    public static AgentStatus AdifImported(string message) => new(
        "idle",
        message,
        NotificationKind: AgentNotificationKind.AdifImported);

    /// <summary>
    /// LoTWへの送信（LoTWアップロード）が成功したことを報告する。
    /// 重要通知ではない。
    /// </summary>
    public static AgentStatus LotwUploaded(string message) => new(
        "idle",
        message,
        NotificationKind: AgentNotificationKind.LotwUploaded);

    #endregion

    #region 純粋ロジック（テスト可能性のために切り出し）

    /// <summary>
    /// LoTWアップロード成功を知らせる通知文を作る（純粋関数、テスト用に公開）。
    /// exitCode == 0 なら断定の文にし、それ以外なら「一部は除外」とだけ伝える。
    /// 除外の詳細は送信履歴のTQSL出力をユーザーが自分で見る場所、という配置にする。
    /// 日時・局コール・内訳を含めない。
    /// </summary>
    public static string LotwUploadedMessage(int recordCount, int? exitCode)
        => exitCode != 0
            ? $"LoTWへ送信しました（{recordCount}件のうち一部は除外されています）。" +
              "除外の内訳は送信履歴のTQSL出力を確認してください。"
            : $"LoTWへ{recordCount}件を送信しました。" +
              "最終受理はLoTW側で処理されます。";

    /// <summary>
    /// 交信を受け入れたことを知らせる通知文を作る（純粋関数、テスト用に公開）。
    /// 1件のときはその局のコールサインを示す。呼び出し側が渡した
    /// コールサインをそのまま示し、ここでは推測しない。
    /// </summary>
    public static string AdifImportedMessage(int count, string? singleCallsign)
    {
        // A null callsign becomes an empty string and surrounding whitespace is removed, so a
        // blank callsign counts as absent.
        string call = (singleCallsign ?? "").Trim();

        // The callsign form is used only when count is exactly 1 and a callsign remains after
        // trimming. For example, (1, "  ") gives "1件の交信を取り込みました。", and (3, "X") ignores the
        // callsign and gives "3件の交信を取り込みました。".
        return count == 1 && call.Length > 0
            ? $"{call} を取り込みました。"
            : $"{count}件の交信を取り込みました。";
    }

    #endregion
}
