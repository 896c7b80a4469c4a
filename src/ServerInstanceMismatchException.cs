/*
 * Exception reporting that a server instance id differs from the one expected.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace DalriRix.Agent;

internal sealed class ServerInstanceMismatchException(string expected, string actual)
    : Exception($"Server instance id changed. expected={expected}, actual={actual}.")
{
    /// <summary>
    /// Both ids are exposed as properties as well as appearing in the message text.
    /// </summary>
    public string Expected { get; } = expected;

    public string Actual { get; } = actual;
}
