/*
 * Wraps a userlist lookup outcome with a status tag ("ready", "not-found" or "failed") and a
 * message, built through the three factory methods.
 */
namespace DalriRix.Agent;

internal sealed record HamlogUserlistLookupResultEnvelope(
    string Status,
    string Message,
    HamlogUserlistLookupResult Result)
{
    /// <summary>
    /// Shared by NotFound and Failed, so those outcomes still carry a non-null Result whose nine
    /// fields are all empty strings.
    /// </summary>
    private static readonly HamlogUserlistLookupResult EmptyResult = new(
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty);

    public static HamlogUserlistLookupResultEnvelope Ready(string message, HamlogUserlistLookupResult result)
        => new("ready", message, result);

    public static HamlogUserlistLookupResultEnvelope NotFound(string message)
        => new("not-found", message, EmptyResult);

    public static HamlogUserlistLookupResultEnvelope Failed(string message)
        => new("failed", message, EmptyResult);
}
