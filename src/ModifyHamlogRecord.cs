/*
 * Holds the data for changing one HAMLOG record: the record number with its field values before
 * and after the change, plus how long to wait for each window and step and how often to poll.
 */
namespace DalriRix.Agent;

/// <summary>
/// HAMLOGの記録 1 件に対する修正要求（記録番号と修正前・修正後の値）。
/// </summary>
internal sealed record HamlogModifyRequest(
    int RecordNumber,
    IReadOnlyList<string> Before,
    IReadOnlyList<string> After);

/// <summary>修正送信の待機時間とポーリング間隔。</summary>
internal sealed record HamlogModifyTimings(
    TimeSpan WindowAppear,
    TimeSpan ConfirmAppear,
    TimeSpan ConfirmClose,
    TimeSpan Persist,
    TimeSpan PollInterval)
{
    /// <summary>
    /// Each of the four waits defaults to three seconds, and polling runs every 100 milliseconds.
    /// </summary>
    public static HamlogModifyTimings Default { get; } = new(
        WindowAppear: TimeSpan.FromSeconds(3),
        ConfirmAppear: TimeSpan.FromSeconds(3),
        ConfirmClose: TimeSpan.FromSeconds(3),
        Persist: TimeSpan.FromSeconds(3),
        PollInterval: TimeSpan.FromMilliseconds(100));
}
