/*
 * Test fixture that starts a local NSD server and points the scripts at it through environment
 * variables before the DNS tests run. The constructor picks a free UDP port and fills the @PORT@,
 * @ZONES@ and @RUN@ placeholders of the template into a run folder. It then writes a location CSV,
 * starts nsd, sets the variables and blocks until a query is answered. Dispose kills the process
 * tree.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ObroBex.Tests;

/// <summary>
/// NSD serving the zones in stubs/dns on 127.0.0.1 at a free port, with OBROBEX_DNS_SERVER
/// pointing the scripts at it. OBROBEX_IP2LOCATION_DB points them at a location file that names
/// the zones' 192.0.2.0/24 addresses.
/// </summary>
public sealed class DnsServer : IDisposable
{
    private readonly Process _nsd;

    public DnsServer()
    {
        var port = FreeUdpPort();
        var zones = Path.Combine(AppContext.BaseDirectory, "dns");
        var runFolder = ScriptRun.TempFolder();
        var config = Path.Combine(runFolder, "nsd.conf");
        File.WriteAllText(config, File.ReadAllText(Path.Combine(zones, "nsd.conf.template"))
            .Replace("@PORT@", port.ToString()).Replace("@ZONES@", zones).Replace("@RUN@", runFolder));
        var locations = Path.Combine(runFolder, "locations.csv");
        File.WriteAllText(locations, "\"0\",\"3221225983\",\"-\",\"-\"\n\"3221225984\",\"3221226239\",\"ZZ\",\"Test Range\"\n");

        // -d keeps nsd in the foreground, so it stays the started child process that Dispose
        // kills.
        _nsd = Process.Start(new ProcessStartInfo("/usr/sbin/nsd") { ArgumentList = { "-d", "-c", config } })!;
        Environment.SetEnvironmentVariable("OBROBEX_DNS_SERVER", $"127.0.0.1:{port}");
        Environment.SetEnvironmentVariable("OBROBEX_IP2LOCATION_DB", locations);
        WaitUntilAnswering(port);
    }

    private static int FreeUdpPort()
    {
        // Binding to port 0 makes the OS choose an unused port. The socket is closed when the
        // method returns, so NSD can then bind that port.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Asks for example.test's A record until an answer comes, for at most ten seconds.
    /// </summary>
    private static void WaitUntilAnswering(int port)
    {
        byte[] query =
        {
            0x12, 0x34, 0x01, 0x00, 0, 1, 0, 0, 0, 0, 0, 0,
            7, (byte)'e', (byte)'x', (byte)'a', (byte)'m', (byte)'p', (byte)'l', (byte)'e',
            4, (byte)'t', (byte)'e', (byte)'s', (byte)'t', 0, 0, 1, 0, 1
        };
        using var client = new UdpClient();
        client.Client.ReceiveTimeout = 200;
        var server = new IPEndPoint(IPAddress.Loopback, port);
        // A receive timeout or a refused port raises SocketException. The sleep then spaces out
        // retries, and after the 50th failure the constructor throws, so the fixture fails to
        // start.
        for (var attempt = 0; attempt < 50; attempt++)
        {
            try
            {
                client.Send(query, query.Length, server);
                var from = new IPEndPoint(IPAddress.Any, 0);
                if (client.Receive(ref from).Length > 0)
                    return;
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new InvalidOperationException("NSD did not answer on 127.0.0.1:" + port);
    }

    public void Dispose()
    {
        // Errors from Kill or WaitForExit, such as the process having already exited, are
        // swallowed so that _nsd.Dispose still runs.
        try { _nsd.Kill(entireProcessTree: true); _nsd.WaitForExit(5000); } catch { }
        _nsd.Dispose();
    }
}

/// <summary>
/// Ties the "DNS" name to one shared DnsServer. Every class marked [Collection("DNS")] reuses a
/// single NSD instance, and xUnit does not run those classes in parallel with each other.
/// </summary>
[CollectionDefinition("DNS")]
public class DnsCollection : ICollectionFixture<DnsServer>
{
}
