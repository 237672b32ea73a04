using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The server scene as the example builds it, on a free port set through SKAFFA_SERVER_PORT, run by the
/// frame loop, with the master stand-in on 127.0.0.1 set as masterServerUrl, as a scene would set it;
/// started by its first frame.
/// </summary>
sealed class ServerScene : IDisposable
{
    /// <summary>
    /// These are cleared in Dispose, so that a later scene reads defaults.
    /// </summary>
    static readonly string[] variables =
        { "SKAFFA_SERVER_ID", "SKAFFA_SERVER_PORT", "SKAFFA_MAX_PLAYERS", "SKAFFA_TICK_RATE", "SKAFFA_MAP_NAME", "SKAFFA_ALLOW_INSECURE", "MASTER_SERVER_URL" };
    readonly StringWriter log = new StringWriter();
    readonly TextWriter console = Console.Out;
    public readonly int port = FreePort();
    public readonly MasterServer master;
    public readonly SkaffaCityServer server;

    public ServerScene(params string[] environment)
    {
        // Set before the caller's pairs, so a pair may name another port; port then no longer
        // matches the server's.
        Environment.SetEnvironmentVariable("SKAFFA_SERVER_PORT", port.ToString());
        // Name, value pairs; an odd count throws.
        for (int i = 0; i < environment.Length; i += 2) Environment.SetEnvironmentVariable(environment[i], environment[i + 1]);
        int masterPort = FreePort();
        master = new MasterServer(masterPort);
        // GetContext blocks, so the master runs on a pool thread while the frames run here.
        Task.Run(master.Run);
        // Captured before the server exists, so its startup lines land in Log.
        Console.SetOut(log);
        server = Scenes.Server();
        // Set after Awake and before the first frame runs Start.
        typeof(SkaffaCityServer).GetField("masterServerUrl", BindingFlags.Instance | BindingFlags.NonPublic)
            .SetValue(server, $"http://127.0.0.1:{masterPort}");
        PlayerLoop.Frame();
    }

    /// <summary>
    /// Free only at the time of the call; the port is not held.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string Log => log.ToString();

    /// <summary>Runs frames until the condition holds or the time is up; says whether it holds.</summary>
    public static bool Until(Func<bool> condition, float seconds = 3f)
    {
        float end = Time.realtimeSinceStartup + seconds;
        PlayerLoop.Run(() => !condition() && Time.realtimeSinceStartup < end);
        // Asked once more, so a condition that came true in the last frame still counts.
        return condition();
    }

    public UdpClient Join(string playerId)
    {
        var client = new UdpClient();
        client.Connect(IPAddress.Loopback, port);
        Send(client, $$$"""{"type":"PLAYER_JOIN","playerId":"{{{playerId}}}","data":{"username":"{{{playerId}}}-name"}}""");
        return client;
    }

    public static void Send(UdpClient client, string json) => client.Send(Encoding.UTF8.GetBytes(json));

    public static JObject Receive(UdpClient client)
    {
        IPEndPoint from = null;
        return JObject.Parse(Encoding.UTF8.GetString(client.Receive(ref from)));
    }

    /// <summary>The next packet of that type that the client gets while the frames run, or null.</summary>
    public static JObject Next(UdpClient client, string type, float seconds = 3f)
    {
        JObject found = null;
        Until(() =>
        {
            // Reads every waiting datagram and drops those of other types; a later Next never sees
            // them.
            while (found == null && client.Available > 0)
            {
                var packet = Receive(client);
                if ((string)packet["type"] == type) found = packet;
            }
            return found != null;
        }, seconds);
        return found;
    }

    public void Dispose()
    {
        GameObject.Destroy(server.gameObject);
        // Lets the unregister coroutine finish before the master stops.
        Until(() => !PlayerLoop.busy, 10f);
        master.Stop();
        Console.SetOut(console);
        foreach (string name in variables) Environment.SetEnvironmentVariable(name, null);
    }
}
