/*
 * Holds the outcome of one tqsl run: a status of "uploaded" or "failed", an optional exit code, an
 * operator-facing message, and the captured stdout and stderr. Callers build it through the
 * factory methods rather than the constructor, so Status only ever takes those two literals.
 * FromExitCode treats exit codes 0 and 9 as uploaded and every other code as failed. Any code it
 * does not list gets a generic message with the number in it.
 */
using Velopack;

namespace DalriRix.Agent;

/// <summary>
/// ExitCode is nullable so a failure can be recorded even when no tqsl exit code exists.
/// </summary>
internal sealed record TqslRunResult(
    string Status,
    int? ExitCode,
    string Message,
    string Stdout,
    string Stderr)
{
    /// <summary>
    /// An upload result always carries a real exit code. That code is 0 or 9 when it comes from
    /// FromExitCode.
    /// </summary>
    public static TqslRunResult Uploaded(int exitCode, string message, string stdout, string stderr) =>
        new("uploaded", exitCode, message, stdout, stderr);

    /// <summary>
    /// The defaults, a null code and empty output, cover failures where tqsl produced neither an
    /// exit code nor any output.
    /// </summary>
    public static TqslRunResult Failed(string message, int? exitCode = null, string stdout = "", string stderr = "") =>
        new("failed", exitCode, message, stdout, stderr);

    // tqsl の終了コードを運用者向けメッセージへ。「古い TQSL」等の重要な
    // シグナルを汎用的な "exited code 10" に埋もれさせないため、ここで分かりやすくする。
    public static TqslRunResult FromExitCode(int exitCode, string stdout, string stderr) => exitCode switch
    {
        0 => Uploaded(exitCode, "TQSLがすべてのQSOを署名しLoTWへアップロードしました（最終受理は別途確認されます）。", stdout, stderr),
        9 => Uploaded(exitCode, "一部のQSOが除外され、残りをLoTWへアップロードしました。除外の理由は通常は重複（アップロード済み）ですが、証明書の日付範囲外・データ不整合の可能性もあるため、下記のTQSL出力を確認してください。", stdout, stderr),
        8 => Failed("すべてのQSOが重複または証明書の日付範囲外のため、TQSLは何もアップロードしませんでした。過去にアップロード済みなら送信開始日の設定で対象から外し、範囲外なら証明書の有効期間を確認してください。", exitCode, stdout, stderr),
        2 => Failed("LoTWがアップロードを拒否しました（rejected by LoTW）。", exitCode, stdout, stderr),
        10 => Failed("TQSLがコマンドライン引数を受け付けませんでした。TQSLが古い可能性があります（QSO単位のQTH上書きにはTQSL 2.5.2以上が必要）。TQSLを更新してください。", exitCode, stdout, stderr),
        11 => Failed("LoTWへ接続できませんでした（ネットワークまたはLoTW側の問題）。時間をおいて再送信してください。", exitCode, stdout, stderr),
        12 => Failed("TQSLが原因不明のエラーで終了しました（unknown error）。下記のTQSL出力を確認してください。", exitCode, stdout, stderr),
        13 => Failed("TQSLのアップロード追跡データベースがロックされています。起動中のTQSLを閉じてから再送信してください。", exitCode, stdout, stderr),
        14 => Failed("一部のQSOが送信済みと判定されました。過去にアップロード済みなら送信開始日の設定で対象から外してください（送信済みへ倒さず再送対象に残しています）。", exitCode, stdout, stderr),
        15 => Failed("TQSLが証明書ファイル（P12）のパスフレーズを受け付けませんでした。TQSLの証明書設定を確認してください。", exitCode, stdout, stderr),
        _ => Failed($"TQSL exited with code {exitCode}.", exitCode, stdout, stderr)
    };
}
