using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalriRix.Agent;

/// <summary>
/// Listens for WSJT-X's network messages and keeps each "Logged ADIF" (type 12) as a UDP candidate
/// in the state store; the worker queues the candidates (LocalStateStore.QueueUdpCandidatesAsync).
/// Every other message type, and anything that is not a WSJT-X message, is ignored.
/// </summary>
internal sealed class WsjtUdpListener : IDisposable
{
    public const string OutboxKind = "wsjt-udp-candidate-batch";

    private const uint Magic = 0xADBCCBDA;
    private const uint LoggedAdifType = 12;

    private readonly AgentLogger _logger;
    private readonly LocalStateStore _stateStore;
    private readonly AgentBinding _binding;
    private readonly Action _onCandidate;
    private readonly object _gate = new();
    private UdpClient? _client;
    private bool _disposed;

    public WsjtUdpListener(AgentConfig config, LocalStateStore stateStore, AgentLogger logger, AgentBinding binding, Action onCandidate)
    {
        _stateStore = stateStore;
        _logger = logger;
        _binding = binding;
        _onCandidate = onCandidate;
    }

    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _client is not null || !_binding.WsjtXUdpEnabled || _binding.IsLookupOnly)
            {
                return;
            }

            var address = _binding.WsjtXUdpBindAddress;
            var port = _binding.WsjtXUdpPort;
            try
            {
                var client = new UdpClient(new IPEndPoint(IPAddress.Parse(address), port));
                _client = client;
                _ = Task.Run(() => ReceiveLoopAsync(client));
                _logger.Info($"WSJT-X UDP: listening on {address}:{port}.");
            }
            catch (Exception ex) when (ex is SocketException or FormatException)
            {
                _logger.Error($"WSJT-X UDP: cannot listen on {address}:{port}.", ex);
            }
        }
    }

    /// <summary>Closes the socket and listens again with the binding's current settings.</summary>
    public void Restart()
    {
        lock (_gate)
        {
            Close();
        }

        Start();
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            Close();
        }
    }

    private void Close()
    {
        _client?.Close();
        _client = null;
    }

    private async Task ReceiveLoopAsync(UdpClient client)
    {
        while (true)
        {
            UdpReceiveResult received;
            try
            {
                received = await client.ReceiveAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException)
            {
                lock (_gate)
                {
                    if (_client != client)
                    {
                        return;
                    }
                }

                _logger.Detail($"WSJT-X UDP: receive failed: {ex.Message}");
                continue;
            }

            await HandleAsync(received).ConfigureAwait(false);
        }
    }

    private async Task HandleAsync(UdpReceiveResult received)
    {
        var message = ParseLoggedAdif(received.Buffer);
        if (message is null)
        {
            _logger.Detail($"WSJT-X UDP: ignored a {received.Buffer.Length}-byte datagram from {received.RemoteEndPoint}.");
            return;
        }

        // WSJT-X puts a small ADIF header before the record; the candidate keeps the record alone.
        var adif = message.Value.Adif;
        var headerEnd = adif.IndexOf("<eoh>", StringComparison.OrdinalIgnoreCase);
        var record = headerEnd < 0 ? adif : adif[(headerEnd + "<eoh>".Length)..];
        var candidate = AdifRecordParser.CreateWsjtUdpCandidate(message.Value.Id, received.RemoteEndPoint.ToString(), DateTimeOffset.UtcNow, record);
        if (candidate.Fields.Count == 0)
        {
            _logger.Detail($"WSJT-X UDP: ignored a Logged ADIF message without fields from {received.RemoteEndPoint}.");
            return;
        }

        try
        {
            if (await _stateStore.SaveWsjtUdpCandidateAsync(candidate, CancellationToken.None).ConfigureAwait(false))
            {
                _logger.Detail($"WSJT-X UDP: logged {candidate.Call} received from {received.RemoteEndPoint}.");
                _onCandidate();
            }
        }
        catch (Exception ex)
        {
            // The loop must keep listening; the next message may store fine.
            _logger.Error("WSJT-X UDP: could not store a Logged ADIF candidate.", ex);
        }
    }

    /// <summary>
    /// Reads a WSJT-X "Logged ADIF" message (QDataStream, big-endian: magic, schema, type, id, ADIF
    /// text, the strings as a quint32 byte length then UTF-8, 0xffffffff for null). Null for any
    /// other message type and for anything malformed.
    /// </summary>
    internal static (string Id, string Adif)? ParseLoggedAdif(byte[] datagram)
    {
        var offset = 0;
        // The schema number is not checked: type 12 has the same layout in every schema so far.
        if (!TryReadUInt32(datagram, ref offset, out var magic) || magic != Magic
            || !TryReadUInt32(datagram, ref offset, out _)
            || !TryReadUInt32(datagram, ref offset, out var type) || type != LoggedAdifType
            || !TryReadUtf8(datagram, ref offset, out var id)
            || !TryReadUtf8(datagram, ref offset, out var adif) || adif is null)
        {
            return null;
        }

        return (id ?? "", adif);
    }

    private static bool TryReadUInt32(byte[] data, ref int offset, out uint value)
    {
        value = 0;
        if (data.Length - offset < 4)
        {
            return false;
        }

        value = BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(offset, 4));
        offset += 4;
        return true;
    }

    private static bool TryReadUtf8(byte[] data, ref int offset, out string? value)
    {
        value = null;
        if (!TryReadUInt32(data, ref offset, out var length))
        {
            return false;
        }

        if (length == uint.MaxValue)
        {
            return true;
        }

        if (length > data.Length - offset)
        {
            return false;
        }

        value = Encoding.UTF8.GetString(data, offset, (int)length);
        offset += (int)length;
        return true;
    }
}
