/*
 * Exercises BrowserTunnel over real loopback sockets. Each test gets a fresh config in its own
 * temp folder, with a server URL that points at a TcpListener on an OS-chosen port and a tunnel
 * port probed separately as free. The tests connect to the tunnel port as a browser would. They
 * check that bytes and a half-close travel to the listener and back, that Restart with the tunnel
 * disabled stops listening, and that a busy port is written to the log instead of thrown. Dispose
 * stops the listener and removes the temp folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace DalriRix.Agent.Tests;

public sealed class BrowserTunnelTests : IDisposable
{
    private readonly string _directory = Path.Combine(Path.GetTempPath(), "tunnel-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Port 0 lets the OS pick a free port; the constructor reads the chosen port back from
    /// LocalEndpoint after Start.
    /// </summary>
    private readonly TcpListener _server = new(IPAddress.Loopback, 0);
    private readonly AgentConfig _config;

    public BrowserTunnelTests()
    {
        _server.Start();
        _config = AgentConfig.LoadOrCreate(Path.Combine(_directory, "config.json"));
        _config.ServerBaseUrl = $"http://127.0.0.1:{((IPEndPoint)_server.LocalEndpoint).Port}/";
        _config.BrowserTunnelEnabled = true;
        _config.BrowserTunnelLocalPort = FreePort();
    }

    public void Dispose()
    {
        _server.Stop();
        // Only an IOException from the delete is swallowed, so a folder that cannot be removed
        // does not fail the test.
        try { Directory.Delete(_directory, true); } catch (IOException) { }
    }

    [Fact]
    public async Task RelaysBothWaysAndPassesOnTheBrowsersHalfClose()
    {
        using var tunnel = new BrowserTunnel(_config, new AgentLogger(_config));
        tunnel.Start();

        using var browser = new TcpClient();
        await browser.ConnectAsync(IPAddress.Loopback, _config.BrowserTunnelLocalPort);
        var request = Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: localhost:8080\r\n\r\n");
        await browser.GetStream().WriteAsync(request, 0, request.Length);
        // Shutting down only the send side passes end-of-stream onward while the socket can still
        // read the reply.
        browser.Client.Shutdown(SocketShutdown.Send);

        // The read on the accepted side ends only once the tunnel forwards the browser's end, so a
        // tunnel that kept the upstream write side open fails here after ten seconds.
        using var accepted = await _server.AcceptTcpClientAsync();
        // The server sees the request unchanged and, after it, the end the browser sent.
        Assert.Equal(request, await ReadToEndAsync(accepted.GetStream()));
        var reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok");
        await accepted.GetStream().WriteAsync(reply, 0, reply.Length);
        // Closing the accepted connection is what lets the browser's read below reach its end.
        accepted.Close();

        Assert.Equal(reply, await ReadToEndAsync(browser.GetStream()));
    }

    [Fact]
    public async Task RestartWithTheTunnelSwitchedOffClosesThePort()
    {
        using var tunnel = new BrowserTunnel(_config, new AgentLogger(_config));
        tunnel.Start();
        using (var first = new TcpClient())
        {
            // This connection is closed at once; it only proves the port was listening before the
            // restart.
            await first.ConnectAsync(IPAddress.Loopback, _config.BrowserTunnelLocalPort);
        }

        _config.BrowserTunnelEnabled = false;
        tunnel.Restart();

        using var second = new TcpClient();
        // ThrowsAnyAsync accepts any SocketException, so a refused connection in any of its forms
        // passes.
        await Assert.ThrowsAnyAsync<SocketException>(() => second.ConnectAsync(IPAddress.Loopback, _config.BrowserTunnelLocalPort));
    }

    [Fact]
    public void PortInUseIsLoggedNotThrown()
    {
        // Holding the tunnel's port with another listener makes the tunnel's own bind fail.
        var holder = new TcpListener(IPAddress.Loopback, _config.BrowserTunnelLocalPort);
        holder.Start();
        try
        {
            using var tunnel = new BrowserTunnel(_config, new AgentLogger(_config));
            tunnel.Start();

            // Single also asserts that the logger wrote exactly one file in the logs folder beside
            // the config.
            var log = File.ReadAllText(Directory.GetFiles(Path.Combine(_directory, "logs")).Single());
            Assert.Contains($"could not listen on 127.0.0.1:{_config.BrowserTunnelLocalPort}", log);
        }
        finally
        {
            holder.Stop();
        }
    }

    /// <summary>
    /// Binds port 0, reads the port the OS chose and releases it, so the tunnel can bind that port
    /// later.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static async Task<byte[]> ReadToEndAsync(Stream stream)
    {
        using var buffer = new MemoryStream();
        var copy = stream.CopyToAsync(buffer);
        // Racing the copy against a ten-second delay turns a stream that never ends into a failed
        // assertion instead of a hung test; the await that follows surfaces any exception from the
        // copy.
        Assert.Same(copy, await Task.WhenAny(copy, Task.Delay(10_000)));
        await copy;
        return buffer.ToArray();
    }
}
