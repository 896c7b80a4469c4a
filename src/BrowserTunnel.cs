using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;

namespace DalriRix.Agent;

/// <summary>
/// Relays every connection accepted on 127.0.0.1:BrowserTunnelLocalPort byte for byte to the
/// server URL's host and port, so a browser on this PC reaches the server as localhost:8080 (the
/// fixed Google sign-in redirect) without an SSH forward. Nothing is rewritten (the browser's Host
/// header included); for an https server only the outgoing side speaks TLS.
/// </summary>
internal sealed class BrowserTunnel : IDisposable
{
    private readonly AgentConfig _config;
    private readonly AgentLogger _logger;
    private readonly object _gate = new();
    private readonly HashSet<TcpClient> _openConnections = new();
    private TcpListener? _listener;

    public BrowserTunnel(AgentConfig config, AgentLogger logger)
    {
        _config = config;
        _logger = logger;
    }

    /// <summary>Reads the settings now; a bad server URL or a busy port is logged, never thrown.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_listener is not null || !_config.BrowserTunnelEnabled)
            {
                return;
            }

            if (!Uri.TryCreate(_config.ServerBaseUrl.Trim(), UriKind.Absolute, out var server)
                || (server.Scheme != Uri.UriSchemeHttp && server.Scheme != Uri.UriSchemeHttps))
            {
                _logger.Info("Browser tunnel not started: the server URL is not an http/https URL.");
                return;
            }

            var port = _config.BrowserTunnelLocalPort;
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
            }
            catch (SocketException ex)
            {
                // Another program (often an SSH forward left running) holds the port; the rest of
                // the agent carries on without the tunnel.
                _logger.Error($"Browser tunnel could not listen on 127.0.0.1:{port}.", ex);
                return;
            }

            _listener = listener;
            // Uri.Port is already 80 or 443 by scheme when the URL names no port.
            _logger.Info($"Browser tunnel listening on 127.0.0.1:{port} -> {server.Host}:{server.Port} ({server.Scheme}).");
            _ = AcceptLoopAsync(listener, server);
        }
    }

    /// <summary>Drops the listener and every open relay, then starts from the current settings.</summary>
    public void Restart()
    {
        Stop();
        Start();
    }

    public void Dispose() => Stop();

    private void Stop()
    {
        TcpClient[] open;
        lock (_gate)
        {
            _listener?.Stop();
            _listener = null;
            open = _openConnections.ToArray();
            _openConnections.Clear();
        }

        foreach (var connection in open)
        {
            connection.Close();
        }
    }

    private async Task AcceptLoopAsync(TcpListener listener, Uri server)
    {
        while (true)
        {
            TcpClient browser;
            try
            {
                browser = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException)
            {
                // Stop() ends the wait this way; anything else while still current is worth a line.
                if (IsCurrent(listener))
                {
                    _logger.Error("Browser tunnel stopped accepting connections.", ex);
                }
                return;
            }

            _ = RelayAsync(listener, browser, server);
        }
    }

    private bool IsCurrent(TcpListener listener)
    {
        lock (_gate)
        {
            return ReferenceEquals(_listener, listener);
        }
    }

    private async Task RelayAsync(TcpListener listener, TcpClient browser, Uri server)
    {
        var upstream = new TcpClient();
        lock (_gate)
        {
            // A connection accepted just as Stop() ran belongs to no running tunnel.
            if (!ReferenceEquals(_listener, listener))
            {
                browser.Close();
                upstream.Close();
                return;
            }

            _openConnections.Add(browser);
            _openConnections.Add(upstream);
        }

        try
        {
            await upstream.ConnectAsync(server.Host, server.Port).ConfigureAwait(false);
            Stream serverStream = upstream.GetStream();
            if (server.Scheme == Uri.UriSchemeHttps)
            {
                var tls = new SslStream(serverStream);
                await tls.AuthenticateAsClientAsync(server.Host).ConfigureAwait(false);
                serverStream = tls;
            }

            var browserStream = browser.GetStream();
            void CloseBoth()
            {
                browser.Close();
                upstream.Close();
            }

            await Task.WhenAll(
                PumpAsync(browserStream, serverStream, upstream.Client, CloseBoth),
                PumpAsync(serverStream, browserStream, browser.Client, CloseBoth)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or IOException or AuthenticationException or ObjectDisposedException)
        {
            // A relay cut by Stop() ends here too; only a failure of a running tunnel is logged.
            if (IsCurrent(listener))
            {
                _logger.Error($"Browser tunnel could not reach {server.Host}:{server.Port}.", ex);
            }
        }
        finally
        {
            lock (_gate)
            {
                _openConnections.Remove(browser);
                _openConnections.Remove(upstream);
            }

            browser.Close();
            upstream.Close();
        }
    }

    private static async Task PumpAsync(Stream from, Stream to, Socket toSocket, Action closeBoth)
    {
        try
        {
            await from.CopyToAsync(to).ConfigureAwait(false);
            // One side's end is passed on as a half-close, so a reply still coming the other way
            // is not cut off.
            toSocket.Shutdown(SocketShutdown.Send);
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
        {
            // A broken direction closes both connections, which also ends the other direction.
            closeBoth();
        }
    }
}
