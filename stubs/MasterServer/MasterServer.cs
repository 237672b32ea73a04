// Stands in for the SkaffaCity master server (a game's server, not rebuilt here): it takes the dedicated
// servers' register, heartbeat and unregister calls on 127.0.0.1, keeps each server by its serverId with
// what its last call said, answers 200, and prints each call with the list as it stands.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

public class MasterServer
{
    static readonly string[] paths = { "register", "heartbeat", "unregister" };
    public readonly ConcurrentDictionary<string, JObject> servers = new ConcurrentDictionary<string, JObject>();
    readonly HttpListener listener = new HttpListener();

    public MasterServer(int port)
    {
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
    }

    public static void Main(string[] args)
    {
        var master = new MasterServer(int.Parse(args[0]));
        Console.WriteLine($"Master server stand-in listening on http://127.0.0.1:{args[0]}");
        master.Run();
    }

    /// <summary>Answers calls until Stop.</summary>
    public void Run()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (HttpListenerException) { return; }
            context.Response.StatusCode = Handle(context.Request);
            context.Response.Close();
        }
    }

    public void Stop() => listener.Close();

    int Handle(HttpListenerRequest request)
    {
        string path = request.Url.AbsolutePath;
        if (request.HttpMethod != "POST" || !paths.Any(p => path == "/api/v1/internal/servers/" + p)) return 404;
        string body = new StreamReader(request.InputStream).ReadToEnd();
        Console.WriteLine($"POST {path} {body}");
        try
        {
            var call = JObject.Parse(body);
            string id = (string)call["serverId"];
            var server = servers.TryGetValue(id, out var last) ? (JObject)last.DeepClone() : new JObject();
            server.Merge(call);
            servers[id] = server;
        }
        catch (Exception e)
        {
            Console.WriteLine($"  bad call: {e.Message}");
            return 400;
        }
        foreach (var s in servers.Values)
        {
            Console.WriteLine($"  {s["serverId"]}: {s["status"]}, players {s["playerCount"]}/{s["maxPlayers"]}, " +
                              $"port {s["port"]}, map {s["map"]}, mode {s["gameMode"]}");
        }
        return 200;
    }
}
