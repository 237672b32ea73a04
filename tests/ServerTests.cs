using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static ServerScene;

public class ServerTests
{
    [Fact]
    public void Environment_configures_the_server_and_an_https_master_is_trusted_only_when_insecure_is_allowed()
    {
        // Runs the same scene twice, once with insecure connections allowed and once refused, each
        // time with the log line it should end in.
        foreach (var (allow, outcome) in new[] { ("true", "Successfully registered"), ("false", "Failed to register") })
        {
            var master = new TcpListener(IPAddress.Loopback, 0);
            master.Start();
            Task.Run(() => AnswerOverTls(master));
            using var scene = new ServerScene("SKAFFA_SERVER_ID", "env-id", "SKAFFA_MAX_PLAYERS", "12", "SKAFFA_TICK_RATE", "20",
                "SKAFFA_MAP_NAME", "Harbour", "SKAFFA_GAME_MODE", "race", "SKAFFA_ALLOW_INSECURE", allow,
                "MASTER_SERVER_URL", $"http://127.0.0.1:{((IPEndPoint)master.LocalEndpoint).Port}");
            Assert.True(Until(() => scene.Log.Contains(outcome + " with master server"), 10f), scene.Log);
            foreach (string line in new[] { "Server ID: env-id", $"Port: {scene.port}", "Max Players: 12", "Tick Rate: 20 Hz",
                                            "Game Mode: race", "Map: Harbour", "Master Server: https://127.0.0.1:" })
                Assert.Contains(line, scene.Log);
            // Binding the server's port again fails, which shows that the server holds it.
            Assert.Throws<SocketException>(() => new UdpClient(scene.port));
            master.Stop();
        }
    }

    /// <summary>A master with a self-signed certificate: answers one call with 200.</summary>
    static void AnswerOverTls(TcpListener listener)
    {
        // A self-signed certificate valid from a day ago to a day ahead; no system store trusts
        // it, so only an accepting certificate handler lets the call through.
        using var key = RSA.Create(2048);
        using var certificate = new CertificateRequest("CN=master", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        using var client = listener.AcceptTcpClient();
        using var tls = new SslStream(client.GetStream());
        tls.AuthenticateAsServer(certificate);
        var reader = new StreamReader(tls);
        int length = 0;
        // Reads header lines up to the blank one; Substring(15) drops the 15 characters of
        // Content-Length:, and int.Parse accepts the space left before the number.
        for (string line; (line = reader.ReadLine()) != "";)
            if (line.StartsWith("Content-Length:")) length = int.Parse(line.Substring(15));
        // Reads the body before answering so that the whole request is consumed; Connection: close
        // ends the exchange after this one answer.
        reader.ReadBlock(new char[length]);
        tls.Write("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8);
    }

    [Fact]
    public void A_port_in_use_logs_the_failure_and_nothing_else_starts()
    {
        // Holds a free UDP port for the whole test so that the server's bind on it fails.
        using var taken = new UdpClient(0);
        using var scene = new ServerScene("SKAFFA_SERVER_PORT", ((IPEndPoint)taken.Client.LocalEndPoint).Port.ToString());
        // The condition never holds, so this only runs frames for one second, giving anything that
        // would start a chance to show in the log or at the master.
        Until(() => false, 1f);
        Assert.Contains("Failed to start server", scene.Log);
        Assert.DoesNotContain("Registering", scene.Log);
        Assert.Equal(0, scene.server.GetServerStatus().tickCount);
        Assert.Empty(scene.master.servers);
    }

    [Fact]
    public void The_example_applies_the_command_line_registers_and_on_ctrl_c_stops_and_unregisters()
    {
        int port = FreePort(), masterPort = FreePort();
        var master = new MasterServer(masterPort);
        Task.Run(master.Run);
        using var example = Process.Start(new ProcessStartInfo("dotnet",
            $"Example.dll server -port {port} -serverid cli -maxplayers 8 -map Harbour -gamemode race -masterurl http://127.0.0.1:{masterPort}")
            { RedirectStandardOutput = true, RedirectStandardError = true, Environment = { ["MASTER_SERVER_URL"] = $"http://127.0.0.1:{FreePort()}" } });
        // Both redirected streams are read in the background so that the child never blocks on a
        // full pipe.
        example.BeginOutputReadLine();
        example.BeginErrorReadLine();
        Assert.True(Until(() => master.servers.ContainsKey("cli"), 20f));
        // Compared as text, so the key order matters and a registration may carry no uptime; the %
        // is replaced by the port.
        Assert.Equal("""{"serverId":"cli","port":%,"maxPlayers":8,"playerCount":0,"map":"Harbour","gameMode":"race","status":"online"}""".Replace("%", port.ToString()),
                     master.servers["cli"].ToString(Formatting.None));

        using var player = new UdpClient();
        player.Client.ReceiveTimeout = 5000;
        player.Connect(IPAddress.Loopback, port);
        Send(player, """{"type":"PLAYER_JOIN","playerId":"p","data":{"username":"Piet"}}""");
        Assert.Equal("WELCOME", Receive(player)["type"]);
        // The example receives SIGINT as Console.CancelKeyPress, whose handler ends its frame
        // loop. The example then destroys the server and runs frames until its coroutines end.
        Process.Start("kill", $"-INT {example.Id}").WaitForExit();
        // Skips world updates until a packet of another type comes; if none comes within the
        // 5-second ReceiveTimeout, Receive throws.
        while ((string)Receive(player)["type"] == "WORLD_UPDATE") { }
        Assert.True(example.WaitForExit(10000));
        Assert.Equal("offline", (string)master.servers["cli"]["status"]);
        master.Stop();
    }

    [Fact]
    public void A_heartbeat_reaches_the_master_after_30_seconds()
    {
        // Timed from before the scene is built. The first heartbeat is expected between 30 and 32
        // seconds in, and the uptime field tells it apart from the registration.
        float start = Time.realtimeSinceStartup;
        using var scene = new ServerScene("SKAFFA_SERVER_ID", "beating");
        Assert.True(Until(() => scene.master.servers.TryGetValue("beating", out var s) && s["uptime"] != null, 35f));
        Assert.InRange(Time.realtimeSinceStartup - start, 30f, 32f);
        Assert.True((float)scene.master.servers["beating"]["uptime"] >= 30f);
        Assert.Equal(0, (int)scene.master.servers["beating"]["playerCount"]);
    }

    [Fact]
    public void A_master_that_does_not_answer_is_logged_and_players_are_still_served()
    {
        // Nothing listens on a fresh free port, so registration fails, yet a join must still be
        // welcomed.
        using var scene = new ServerScene("MASTER_SERVER_URL", $"http://127.0.0.1:{FreePort()}");
        Assert.True(Until(() => scene.Log.Contains("Failed to register with master server")));
        using var player = scene.Join("p");
        Assert.NotNull(Next(player, "WELCOME"));
    }

    [Fact]
    public void A_join_is_welcomed_and_announced_and_a_full_server_rejects()
    {
        using var scene = new ServerScene("SKAFFA_MAX_PLAYERS", "2", "SKAFFA_SERVER_ID", "joins");
        using var first = scene.Join("a");
        // Exact welcome data with the default tick rate, map and world size; currentPlayers
        // already counts the player who joins.
        Assert.Equal("""{"serverId":"joins","tickRate":30.0,"maxPlayers":2,"currentPlayers":1,"mapName":"SkaffaCity_Default","worldSize":{"x":2000.0,"y":2000.0,"z":2000.0}}""",
                     Next(first, "WELCOME")["data"].ToString(Formatting.None));
        using var second = scene.Join("b");
        Assert.Equal(2, (int)Next(second, "WELCOME")["data"]["currentPlayers"]);
        // The first player learns of the second through PLAYER_JOINED; Next skips packets of any
        // other type.
        var joined = Next(first, "PLAYER_JOINED");
        Assert.Equal("b", (string)joined["playerId"]);
        Assert.Equal("b-name", (string)joined["data"]["username"]);
        using var third = scene.Join("c");
        // With SKAFFA_MAX_PLAYERS set to 2, the third join is turned away.
        Assert.Equal("Server is full", (string)Next(third, "JOIN_REJECTED")["data"]["reason"]);
    }

    [Fact]
    public void A_move_shows_in_the_next_world_update_and_another_address_cannot_move_or_remove_the_player()
    {
        using var scene = new ServerScene();
        using var player = scene.Join("a");
        using var other = scene.Join("b");
        Next(other, "WELCOME");
        Send(player, """{"type":"PLAYER_MOVE","playerId":"a","data":{"position":{"x":1.5,"y":2,"z":-3},"rotation":{"x":0,"y":90,"z":0}}}""");
        // Both of these name player a but come from b's address, and they are expected to change
        // nothing.
        Send(other, """{"type":"PLAYER_MOVE","playerId":"a","data":{"position":{"x":9,"y":9,"z":9}}}""");
        Send(other, """{"type":"PLAYER_LEAVE","playerId":"a"}""");
        // The PONG to b is taken as the sign that the server has handled the packets b sent before
        // it on the same socket.
        Send(other, """{"type":"PING","playerId":"b"}""");
        Assert.NotNull(Next(other, "PONG"));
        // players[0] is expected to be a, still present and at the position of its own move, not
        // at 9,9,9.
        var me = Next(other, "WORLD_UPDATE")["data"]["players"][0];
        Assert.Equal("""{"x":1.5,"y":2.0,"z":-3.0}""", me["position"].ToString(Formatting.None));
        Assert.Equal("""{"x":0.0,"y":90.0,"z":0.0}""", me["rotation"].ToString(Formatting.None));
    }

    [Fact]
    public void An_action_is_relayed_to_the_others_and_not_back_nor_from_another_address()
    {
        using var scene = new ServerScene();
        using var actor = scene.Join("a");
        using var other = scene.Join("b");
        Next(other, "WELCOME");
        Send(actor, """{"type":"PLAYER_ACTION","playerId":"a","data":{"action":"wave"}}""");
        Assert.Equal("wave", (string)Next(other, "PLAYER_ACTION")["data"]["action"]);
        Send(other, """{"type":"PLAYER_ACTION","playerId":"a","data":{"action":"wave"}}""");
        // The forged action that names a but comes from b's address must not reach a within one
        // second.
        Assert.Null(Next(actor, "PLAYER_ACTION", 1f));
        // With zero seconds, Run stops at its first time check, so Until checks only packets
        // already queued, and none of them may be an action sent back to b.
        Assert.Null(Next(other, "PLAYER_ACTION", 0f));
    }

    [Fact]
    public void A_ping_gets_a_pong_with_the_same_data()
    {
        using var scene = new ServerScene();
        using var player = scene.Join("a");
        // The PONG must carry the ping's data unchanged, numbers and strings alike.
        Send(player, """{"type":"PING","playerId":"a","data":{"sent":12345,"seq":"x7"}}""");
        Assert.Equal("""{"sent":12345,"seq":"x7"}""", Next(player, "PONG")["data"].ToString(Formatting.None));
    }

    [Fact]
    public void Leaving_and_a_30_second_silence_send_player_left()
    {
        using var scene = new ServerScene();
        using var silent = scene.Join("a");
        using var active = scene.Join("b");
        using var leaving = scene.Join("c");
        Next(leaving, "WELCOME");
        Send(leaving, """{"type":"PLAYER_LEAVE","playerId":"c"}""");
        // A leave is announced at once, with the leaving player's username.
        Assert.Equal("c-name", (string)Next(active, "PLAYER_LEFT")["data"]["username"]);
        JObject left = null;
        // b keeps moving, each time with empty data, while a stays silent; up to 8 waits of 5
        // seconds give 40 seconds for a's 30-second timeout.
        for (int i = 0; i < 8 && left == null; i++)
        {
            Send(active, """{"type":"PLAYER_MOVE","playerId":"b","data":{}}""");
            left = Next(active, "PLAYER_LEFT", 5f);
        }
        Assert.Equal("a", (string)left["playerId"]);
        Assert.Equal("timeout", (string)left["data"]["reason"]);
        // Only b remains, because c left and a timed out.
        Assert.Equal(1, scene.server.GetPlayerCount());
    }

    [Fact]
    public void The_stats_line_comes_after_5_seconds_and_the_status_gives_live_figures_also_out_of_focus()
    {
        using var scene = new ServerScene("SKAFFA_TICK_RATE", "20");
        using var player = scene.Join("a");
        // Calls the private focus handler with false to show that the stats and status keep going
        // out of focus.
        typeof(SkaffaCityServer).GetMethod("OnApplicationFocus", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(scene.server, new object[] { false });
        Assert.True(Until(() => scene.Log.Contains("Server Stats"), 7f));
        // 50 is the default maximum, because this scene sets no SKAFFA_MAX_PLAYERS.
        Assert.Contains("Server Stats - Players: 1/50", scene.Log);
        Assert.Equal(1, scene.server.GetPlayerCount());
        Assert.Equal(20f, scene.server.GetCurrentTickRate());
        var status = scene.server.GetServerStatus();
        Assert.True(status.isRunning);
        Assert.Equal(scene.port, status.port);
        // At 20 Hz, the five seconds before the stats line give about 100 ticks; the range leaves
        // room for slower frames.
        Assert.InRange(status.tickCount, 60, 110);
    }

    [Fact]
    public void Bad_input_is_logged_and_the_server_keeps_serving()
    {
        using var scene = new ServerScene();
        using var player = scene.Join("a");
        // Sends a move for an unknown id, a packet of unknown type, and text that is not JSON.
        Send(player, """{"type":"PLAYER_MOVE","playerId":"ghost","data":{"position":{"x":9,"y":9,"z":9}}}""");
        Send(player, """{"type":"TELEPORT","playerId":"a"}""");
        Send(player, "not json");
        Assert.True(Until(() => scene.Log.Contains("Error processing packet")));
        // Exactly one log line carries SERVER ERROR, while the unknown type gets its own message.
        Assert.Single(scene.Log.Split('\n'), line => line.Contains("SERVER ERROR"));
        Assert.Contains("Unknown packet type: TELEPORT", scene.Log);
        // a is the only player and is still at the origin, so the move for ghost changed no one.
        var only = Next(player, "WORLD_UPDATE")["data"]["players"].Single();
        Assert.Equal("""{"x":0.0,"y":0.0,"z":0.0}""", only["position"].ToString(Formatting.None));
        // A ping after the bad input must still get its PONG.
        Send(player, """{"type":"PING","playerId":"a","data":{}}""");
        Assert.NotNull(Next(player, "PONG"));
    }
}
