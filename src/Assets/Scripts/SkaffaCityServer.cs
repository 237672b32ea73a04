/*
 * Runs a headless UDP game server. It takes its settings from command-line flags and environment
 * variables, binds a UDP socket, registers with a master server over HTTP and then sends it a
 * heartbeat every 30 seconds. A background thread only receives datagrams and queues them under a
 * lock. A repeating tick on the main thread drains that queue, parses each datagram as a JSON
 * GamePacket and updates the player table. The tick then broadcasts a world snapshot to every
 * player and drops players silent for over 30 seconds. Players are keyed by the id they send, and
 * move, action and leave packets for that id are honoured only from the address the player joined
 * from.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// SkaffaCity Dedicated Server voor Headless Server Mode
/// Implementeert Authoritative Server met UDP Communication
/// </summary>
public class SkaffaCityServer : MonoBehaviour
{
    [Header("Server Configuration")]
    [SerializeField] private int maxPlayers = 50;
    /// <summary>
    /// 7001 and 50 also act as "not set" markers. ParseCommandLineArguments lets SKAFFA_SERVER_PORT
    /// and SKAFFA_MAX_PLAYERS replace these fields only while they still hold those values.
    /// </summary>
    [SerializeField] private int serverPort = 7001;
    /// <summary>
    /// If still empty after the command line, this becomes SKAFFA_SERVER_ID or "server-" plus the
    /// current DateTime tick count.
    /// </summary>
    [SerializeField] private string serverId = "";
    [SerializeField] private string masterServerUrl = "https://panel.gameserver.example:25566";
    /// <summary>
    /// Ticks per second. ServerTick repeats every 1/tickRate seconds, about 0.033 s at 30.
    /// </summary>
    [SerializeField] private float tickRate = 30f;
    [SerializeField] private bool headlessMode = true;
    /// <summary>
    /// When true, the registration and heartbeat requests get the custom certificate handler.
    /// SKAFFA_ALLOW_INSECURE can change this value.
    /// </summary>
    [SerializeField] private bool allowInsecureConnections = true; // For SSL cert issues
    
    [Header("Game Configuration")]
    [SerializeField] private string mapName = "SkaffaCity_Default";
    [SerializeField] private string gameMode = "default";
    [SerializeField] private Vector3 worldSize = new Vector3(2000, 2000, 2000);
    
    [Header("Debug")]
    [SerializeField] private bool debugMode = true;
    [SerializeField] private bool logPackets = false;
    
    // Server State
    private bool isRunning = false;
    private int tickCount = 0;
    private float lastTick = 0f;
    
    // Networking
    private UdpClient udpServer;
    private Thread receiveThread;
    /// <summary>
    /// Keyed by the client-supplied playerId. Only the main thread reads or writes this table.
    /// </summary>
    private Dictionary<string, ServerPlayer> connectedPlayers = new Dictionary<string, ServerPlayer>();
    
    // Game State
    private Dictionary<int, ServerGameObject> gameObjects = new Dictionary<int, ServerGameObject>();
    /// <summary>
    /// The one collection shared with the receive thread. Every access goes through
    /// packetQueueLock.
    /// </summary>
    private Queue<ReceivedPacket> packetQueue = new Queue<ReceivedPacket>();
    private readonly object packetQueueLock = new object();
    
    // Performance Monitoring
    private float lastStatsUpdate = 0f;
    /// <summary>
    /// Counts of packets processed and sent since the last stats line; LogServerStats resets both.
    /// </summary>
    private int packetsReceived = 0;
    private int packetsSent = 0;
    
    /// <summary>
    /// Awake and Start each parse the command line. This first pass fixes the tick rate used for
    /// the frame-rate cap and the values logged here.
    /// </summary>
    void Awake()
    {
        // Parse command line arguments first
        ParseCommandLineArguments();
        
        // Configure Unity for headless server mode
        ConfigureUnityForServer();
        
        LogMessage("SkaffaCity Dedicated Server initializing...");
        LogMessage($"Server ID: {serverId}");
        LogMessage($"Port: {serverPort}");
        LogMessage($"Max Players: {maxPlayers}");
        LogMessage($"Tick Rate: {tickRate} Hz");
        LogMessage($"Map: {mapName}");
    }
    
    /// <summary>
    /// This order decides precedence. LoadEnvironmentConfiguration overwrites fields
    /// unconditionally, then the second parse reapplies every flag. So "-port 7777" beats
    /// SKAFFA_SERVER_PORT=8000, while a setting given only as an environment variable keeps its
    /// environment value.
    /// </summary>
    void Start()
    {
        // Load configuration from environment variables (Docker-friendly)
        LoadEnvironmentConfiguration();
        
        // Command line arguments are applied after the environment variables
        ParseCommandLineArguments();
        
        // Start the dedicated server
        StartServer();
    }
    
    
    /// <summary>
    /// Parse command line arguments for server configuration (Unity server compatible)
    /// </summary>
    void ParseCommandLineArguments()
    {
        // Index 0 holds the executable path, which matches no case.
        string[] args = Environment.GetCommandLineArgs();
        string masterUrl = null;
        
        // Parse all -parameter value pairs
        for (int i = 0; i < args.Length - 1; i++)
        {
            switch (args[i])
            {
                case "-port":
                    if (int.TryParse(args[i + 1], out int port))
                        serverPort = port;
                    break;
                    
                case "-maxplayers":
                    if (int.TryParse(args[i + 1], out int players))
                        maxPlayers = players;
                    break;
                    
                case "-serverid":
                    serverId = args[i + 1];
                    break;
                    
                case "-masterurl":
                // Both spellings set the URL. The local masterUrl records that a flag supplied it,
                // which stops the environment URL below from replacing it.
                case "-masterServer":
                    // Backend master server URL
                    masterUrl = args[i + 1];
                    masterServerUrl = masterUrl;
                    break;
                    
                case "-tickrate":
                    if (float.TryParse(args[i + 1], out float rate))
                        tickRate = rate;
                    break;
                    
                case "-map":
                    mapName = args[i + 1];
                    break;
                    
                case "-gamemode":
                    gameMode = args[i + 1];
                    break;
            }
        }
        
        // Generate server ID if not provided  
        if (string.IsNullOrEmpty(serverId))
        {
            // serverId has no default, so this runs on the first pass unless -serverid was given.
            serverId = Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID") ?? $"server-{DateTime.Now.Ticks}";
        }
        
        // Environment variables apply while the default values are still set
        if (serverPort == 7001)
        {
            string envPortStr = Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT");
            if (!string.IsNullOrEmpty(envPortStr) && int.TryParse(envPortStr, out int envPort))
            {
                serverPort = envPort;
            }
        }
        
        if (maxPlayers == 50)
        {
            string envMaxPlayers = Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
            if (!string.IsNullOrEmpty(envMaxPlayers) && int.TryParse(envMaxPlayers, out int envMax))
            {
                maxPlayers = envMax;
            }
        }
        
        // Master server URL - CRITICAL for registration
        string envMasterUrl = Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? 
                              Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
        if (!string.IsNullOrEmpty(envMasterUrl) && masterUrl == null)
        {
            // FORCE HTTPS
            if (envMasterUrl.StartsWith("http://"))
            {
                envMasterUrl = envMasterUrl.Replace("http://", "https://");
                LogMessage($"🔒 Converted HTTP to HTTPS for security: {envMasterUrl}");
            }
            
            masterServerUrl = envMasterUrl;
            LogMessage($"🌐 Using master server from environment: {masterServerUrl}");
        }
    }
    
    void ConfigureUnityForServer()
    {
        // Set headless mode
        Application.targetFrameRate = Mathf.RoundToInt(tickRate);
        // Unity ignores targetFrameRate while vSync is on, so vSync is turned off for the cap to
        // apply.
        QualitySettings.vSyncCount = 0;
        // Level 0 is the first quality level in the project settings. Passing true applies
        // expensive changes immediately.
        QualitySettings.SetQualityLevel(0, true);
        
        // Disable audio listener to save resources  
        AudioListener.volume = 0f;
        
        // Optimize for server
        Application.runInBackground = true;
        
        LogMessage("Unity configured for dedicated server mode");
    }
    
    
    /// <summary>
    /// Unlike the command-line pass, every variable found here replaces its field without checking
    /// for a default.
    /// </summary>
    void LoadEnvironmentConfiguration()
    {
        LogMessage($"🔧 Loading configuration from environment variables...");
        
        // Master server URL
        string envMasterUrl = Environment.GetEnvironmentVariable("MASTER_SERVER_URL") ?? 
                              Environment.GetEnvironmentVariable("SKAFFA_MASTER_URL");
        if (!string.IsNullOrEmpty(envMasterUrl))
        {
            // FORCE HTTPS CONVERSION
            if (envMasterUrl.StartsWith("http://"))
            {
                envMasterUrl = envMasterUrl.Replace("http://", "https://");
                LogMessage($"🔒 Converted HTTP to HTTPS for security: {envMasterUrl}");
            }
            
            masterServerUrl = envMasterUrl;
            LogMessage($"🌐 Master Server URL: {masterServerUrl}");
        }
        
        // Tick rate
        string tickRateStr = Environment.GetEnvironmentVariable("SKAFFA_TICK_RATE");
        if (!string.IsNullOrEmpty(tickRateStr) && float.TryParse(tickRateStr, out float envTickRate))
        {
            tickRate = envTickRate;
        }
        
        // Insecure connections allowed
        string allowInsecure = Environment.GetEnvironmentVariable("SKAFFA_ALLOW_INSECURE");
        if (!string.IsNullOrEmpty(allowInsecure))
        {
            // "true" in any letter case, or exactly "1", gives true. Any other non-empty value,
            // such as "yes", gives false. An unset variable leaves the field unchanged.
            allowInsecureConnections = allowInsecure.ToLower() == "true" || allowInsecure == "1";
        }
        
        // Server settings
        string envMaxPlayers = Environment.GetEnvironmentVariable("SKAFFA_MAX_PLAYERS");
        if (!string.IsNullOrEmpty(envMaxPlayers) && int.TryParse(envMaxPlayers, out int maxPlayersEnv))
        {
            maxPlayers = maxPlayersEnv;
        }
        
        // These locals share names with fields, so the assignments use this. to reach the fields.
        string gameMode = Environment.GetEnvironmentVariable("SKAFFA_GAME_MODE");
        if (!string.IsNullOrEmpty(gameMode))
        {
            this.gameMode = gameMode;
        }
        
        string mapName = Environment.GetEnvironmentVariable("SKAFFA_MAP_NAME");
        if (!string.IsNullOrEmpty(mapName))
        {
            this.mapName = mapName;
        }
        
        string serverId = Environment.GetEnvironmentVariable("SKAFFA_SERVER_ID");
        if (!string.IsNullOrEmpty(serverId))
        {
            this.serverId = serverId;
        }
        
        // SKAFFA_SERVER_PORT takes priority over SERVER_PORT.
        string serverPort = Environment.GetEnvironmentVariable("SKAFFA_SERVER_PORT") ?? 
                            Environment.GetEnvironmentVariable("SERVER_PORT");
        if (!string.IsNullOrEmpty(serverPort) && int.TryParse(serverPort, out int port))
        {
            this.serverPort = port;
        }
        
        LogMessage($"✅ Environment configuration loaded:");
        LogMessage($"   Server ID: {this.serverId}");
        LogMessage($"   Port: {this.serverPort}");
        LogMessage($"   Max Players: {maxPlayers}");
        LogMessage($"   Tick Rate: {tickRate} Hz");
        LogMessage($"   Game Mode: {this.gameMode}");
        LogMessage($"   Map: {this.mapName}");
        LogMessage($"   Master Server: {masterServerUrl}");
    }
    
    void StartServer()
    {
        try
        {
            // Start UDP server
            udpServer = new UdpClient(serverPort);
            // Set before the thread starts because ReceivePackets leaves its loop as soon as
            // isRunning is false.
            isRunning = true;
            
            // Start receive thread
            receiveThread = new Thread(ReceivePackets);
            // A background thread does not keep the process alive when the application exits.
            receiveThread.IsBackground = true;
            receiveThread.Start();
            
            LogMessage($"✅ UDP Server started on port {serverPort}");
            
            // Register with master server
            StartCoroutine(RegisterWithMasterServer());
            
            // Start server tick
            InvokeRepeating(nameof(ServerTick), 0f, 1f / tickRate);
            
            // Start performance monitoring
            InvokeRepeating(nameof(LogServerStats), 5f, 30f);
        }
        catch (Exception e)
        {
            LogError($"Failed to start server: {e.Message}");
            StopServer();
        }
    }
    
    IEnumerator RegisterWithMasterServer()
    {
        LogMessage("Registering with master server...");
        
        // Sent once at startup, so playerCount is normally 0 here.
        var registrationData = new
        {
            serverId = serverId,
            port = serverPort,
            maxPlayers = maxPlayers,
            playerCount = connectedPlayers.Count,
            map = mapName,
            gameMode = gameMode,
            status = "online"
        };
        
        string json = JsonConvert.SerializeObject(registrationData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/register", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            // The timeout is in seconds. The coroutine resumes after success, failure or timeout.
            request.timeout = 10;
            
            // Allow insecure connections for internal calls
            if (allowInsecureConnections)
            {
                request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
            }
            
            yield return request.SendWebRequest();
            
            if (request.result == UnityWebRequest.Result.Success)
            {
                LogMessage("✅ Successfully registered with master server");
            }
            else
            {
                LogError($"❌ Failed to register with master server: {request.error}");
            }
        }
        
        // Start heartbeat
        StartCoroutine(SendHeartbeat());
    }
    
    IEnumerator SendHeartbeat()
    {
        // isRunning is checked only before each wait. After StopServer, the loop still finishes
        // the current 30 s wait and request before it ends.
        while (isRunning)
        {
            yield return new WaitForSeconds(30f);
            
            var heartbeatData = new
            {
                serverId = serverId,
                playerCount = connectedPlayers.Count,
                status = "online",
                uptime = Time.realtimeSinceStartup
            };
            
            string json = JsonConvert.SerializeObject(heartbeatData);
            byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
            
            using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/heartbeat", "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = 5;
                
                if (allowInsecureConnections)
                {
                    request.certificateHandler = new AcceptAllCertificatesSignedWithASpecificKeyPublicKey();
                }
                
                yield return request.SendWebRequest();
                
                if (request.result != UnityWebRequest.Result.Success)
                {
                    LogError($"Heartbeat failed: {request.error}");
                }
            }
        }
    }
    
    void ServerTick()
    {
        if (!isRunning) return;
        
        float currentTime = Time.realtimeSinceStartup;
        // lastTick starts at 0, so on the first tick deltaTime equals the whole time since
        // startup.
        float deltaTime = currentTime - lastTick;
        lastTick = currentTime;
        tickCount++;
        
        // Process incoming packets
        ProcessPacketQueue();
        
        // Update game state
        UpdateGameState(deltaTime);
        
        // Send world state updates to clients
        SendWorldUpdates();
        
        // Cleanup disconnected players
        CleanupDisconnectedPlayers();
    }
    
    void ProcessPacketQueue()
    {
        // The lock is held while every packet is handled, so the receive thread waits at its
        // Enqueue until the queue is empty.
        lock (packetQueueLock)
        {
            while (packetQueue.Count > 0)
            {
                var packet = packetQueue.Dequeue();
                ProcessIncomingPacket(packet.data, packet.endPoint);
                packetsReceived++;
            }
        }
    }
    
    void ReceivePackets()
    {
        try
        {
            while (isRunning)
            {
                // Receive overwrites this with the sender's address and port.
                IPEndPoint clientEndPoint = new IPEndPoint(IPAddress.Any, 0);
                byte[] data;
                try
                {
                    data = udpServer.Receive(ref clientEndPoint);
                }
                catch (SocketException e) when (isRunning)
                {
                    // A failed receive (e.g. a reset from a client that has closed) ends only that receive
                    LogError($"Receive thread error: {e.Message}");
                    continue;
                }
                
                lock (packetQueueLock)
                {
                    // Only the raw bytes and the sender are queued; all parsing happens on the
                    // main thread.
                    packetQueue.Enqueue(new ReceivedPacket
                    {
                        data = data,
                        endPoint = clientEndPoint
                    });
                }
            }
        }
        catch (Exception e)
        {
            if (isRunning)
            {
                LogError($"Receive thread error: {e.Message}");
            }
        }
    }
    
    void ProcessIncomingPacket(byte[] data, IPEndPoint clientEndPoint)
    {
        try
        {
            // Each datagram must hold one complete UTF-8 JSON GamePacket. Malformed JSON, or JSON
            // that deserializes to null, throws into the catch below, so a bad datagram is logged
            // and the queue keeps draining.
            string json = Encoding.UTF8.GetString(data);
            GamePacket packet = JsonConvert.DeserializeObject<GamePacket>(json);
            
            if (logPackets)
            {
                LogMessage($"📦 Received: {packet.type} from {clientEndPoint}");
            }
            
            // The sender's address-and-port text. Handlers compare it with the key stored at join,
            // so packets for a player count only when they come from that player's address.
            string clientKey = clientEndPoint.ToString();
            
            switch (packet.type)
            {
                case "PLAYER_JOIN":
                    HandlePlayerJoin(packet, clientEndPoint, clientKey);
                    break;
                    
                case "PLAYER_MOVE":
                    HandlePlayerMove(packet, clientKey);
                    break;
                    
                case "PLAYER_ACTION":
                    HandlePlayerAction(packet, clientKey);
                    break;
                    
                case "PING":
                    HandlePing(packet, clientEndPoint);
                    break;
                    
                case "PLAYER_LEAVE":
                    HandlePlayerLeave(packet, clientKey);
                    break;
                    
                default:
                    LogMessage($"Unknown packet type: {packet.type}");
                    break;
            }
        }
        catch (Exception e)
        {
            LogError($"Error processing packet: {e.Message}");
        }
    }
    
    void HandlePlayerJoin(GamePacket packet, IPEndPoint clientEndPoint, string clientKey)
    {
        // Checked before adding, so at capacity even a client rejoining with an id already in the
        // table is rejected.
        if (connectedPlayers.Count >= maxPlayers)
        {
            SendPacket(clientEndPoint, new GamePacket
            {
                type = "JOIN_REJECTED",
                data = new Dictionary<string, object> { ["reason"] = "Server is full" }
            });
            return;
        }
        
        // playerId comes straight from the packet. A join with an id already present replaces that
        // entry and rebinds it to the new address without raising the count.
        string playerId = packet.playerId;
        // A missing data field or a missing username key gives "Unknown".
        string username = packet.data?["username"]?.ToString() ?? "Unknown";
        
        var player = new ServerPlayer
        {
            playerId = playerId,
            username = username,
            endPoint = clientEndPoint,
            clientKey = clientKey,
            position = Vector3.zero,
            rotation = Vector3.zero,
            lastSeen = Time.realtimeSinceStartup,
            isConnected = true
        };
        
        connectedPlayers[playerId] = player;
        
        LogMessage($"✅ Player joined: {username} ({playerId}) from {clientEndPoint}");
        
        // Send welcome message with server state
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "WELCOME",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["serverId"] = serverId,
                ["tickRate"] = tickRate,
                ["maxPlayers"] = maxPlayers,
                ["currentPlayers"] = connectedPlayers.Count,
                ["mapName"] = mapName,
                ["worldSize"] = new { x = worldSize.x, y = worldSize.y, z = worldSize.z }
            }
        });
        
        // Broadcast to other players
        BroadcastToOthers(playerId, new GamePacket
        {
            type = "PLAYER_JOINED",
            playerId = playerId,
            data = new Dictionary<string, object>
            {
                ["username"] = username,
                ["position"] = new { x = player.position.x, y = player.position.y, z = player.position.z }
            }
        });
    }
    
    void HandlePlayerMove(GamePacket packet, string clientKey)
    {
        // Drops the packet if the id is unknown or arrives from an address other than the one
        // stored at join.
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].clientKey != clientKey) return;
        
        var player = connectedPlayers[packet.playerId];
        // After join, only move and action packets refresh lastSeen, so a client that sends only
        // pings times out.
        player.lastSeen = Time.realtimeSinceStartup;
        
        if (packet.data != null)
        {
            if (packet.data.ContainsKey("position"))
            {
                // Newtonsoft turns nested JSON objects in an object-typed dictionary into JObject,
                // hence the cast, and a position sent in any other form is ignored. A missing axis
                // converts to 0. A non-numeric axis throws and is caught in ProcessIncomingPacket.
                var pos = packet.data["position"] as JObject;
                if (pos != null)
                {
                    player.position = new Vector3(
                        Convert.ToSingle(pos["x"]),
                        Convert.ToSingle(pos["y"]),
                        Convert.ToSingle(pos["z"])
                    );
                }
            }
            
            if (packet.data.ContainsKey("rotation"))
            {
                var rot = packet.data["rotation"] as JObject;
                if (rot != null)
                {
                    player.rotation = new Vector3(
                        Convert.ToSingle(rot["x"]),
                        Convert.ToSingle(rot["y"]), 
                        Convert.ToSingle(rot["z"])
                    );
                }
            }
        }
    }
    
    void HandlePlayerAction(GamePacket packet, string clientKey)
    {
        if (!connectedPlayers.ContainsKey(packet.playerId) || connectedPlayers[packet.playerId].clientKey != clientKey) return;
        
        var player = connectedPlayers[packet.playerId];
        player.lastSeen = Time.realtimeSinceStartup;
        
        // Broadcast action to other players
        BroadcastToOthers(packet.playerId, packet);
    }
    
    void HandlePing(GamePacket packet, IPEndPoint clientEndPoint)
    {
        // There is no player lookup here: any sender gets its data echoed back in a PONG, and
        // lastSeen is left untouched.
        SendPacket(clientEndPoint, new GamePacket
        {
            type = "PONG",
            data = packet.data
        });
    }
    
    void HandlePlayerLeave(GamePacket packet, string clientKey)
    {
        if (connectedPlayers.ContainsKey(packet.playerId) && connectedPlayers[packet.playerId].clientKey == clientKey)
        {
            var player = connectedPlayers[packet.playerId];
            // Removed before broadcasting, so the leaving player is not sent its own PLAYER_LEFT.
            connectedPlayers.Remove(packet.playerId);
            
            LogMessage($"👋 Player left: {player.username} ({packet.playerId})");
            
            // Broadcast to other players
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = packet.playerId,
                data = new Dictionary<string, object> { ["username"] = player.username }
            });
        }
    }
    
    void UpdateGameState(float deltaTime)
    {
        foreach (var obj in gameObjects.Values)
        {
        }
    }
    
    void SendWorldUpdates()
    {
        // The snapshot includes every player's own entry, and each player receives it as well.
        if (connectedPlayers.Count == 0) return;
        
        var worldState = new GamePacket
        {
            type = "WORLD_UPDATE",
            data = new Dictionary<string, object>
            {
                ["tick"] = tickCount,
                ["timestamp"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["players"] = connectedPlayers.Values.Select(p => new
                {
                    playerId = p.playerId,
                    username = p.username,
                    position = new { x = p.position.x, y = p.position.y, z = p.position.z },
                    rotation = new { x = p.rotation.x, y = p.rotation.y, z = p.rotation.z }
                }).ToArray()
            }
        };
        
        BroadcastToAll(worldState);
    }
    
    void CleanupDisconnectedPlayers()
    {
        float currentTime = Time.realtimeSinceStartup;
        // Keys are collected first because removing entries from a Dictionary while enumerating it
        // throws.
        var toRemove = new List<string>();
        
        foreach (var kvp in connectedPlayers)
        {
            // Remove players who haven't been seen for 30 seconds
            if (currentTime - kvp.Value.lastSeen > 30f)
            {
                toRemove.Add(kvp.Key);
            }
        }
        
        foreach (string playerId in toRemove)
        {
            var player = connectedPlayers[playerId];
            connectedPlayers.Remove(playerId);
            
            LogMessage($"⏰ Player timed out: {player.username} ({playerId})");
            
            BroadcastToAll(new GamePacket
            {
                type = "PLAYER_LEFT",
                playerId = playerId,
                data = new Dictionary<string, object> { ["username"] = player.username, ["reason"] = "timeout" }
            });
        }
    }
    
    void SendPacket(IPEndPoint endPoint, GamePacket packet)
    {
        try
        {
            // Each packet is one datagram of UTF-8 JSON. Exceptions are logged, not thrown, so one
            // failed send does not stop the broadcast loops that call this.
            string json = JsonConvert.SerializeObject(packet);
            byte[] data = Encoding.UTF8.GetBytes(json);
            udpServer.Send(data, data.Length, endPoint);
            packetsSent++;
            
            if (logPackets)
            {
                LogMessage($"📤 Sent: {packet.type} to {endPoint}");
            }
        }
        catch (Exception e)
        {
            LogError($"Error sending packet: {e.Message}");
        }
    }
    
    void BroadcastToAll(GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            SendPacket(player.endPoint, packet);
        }
    }
    
    void BroadcastToOthers(string excludePlayerId, GamePacket packet)
    {
        foreach (var player in connectedPlayers.Values)
        {
            // The sender is excluded by playerId, not by address.
            if (player.playerId != excludePlayerId)
            {
                SendPacket(player.endPoint, packet);
            }
        }
    }
    
    void LogServerStats()
    {
        float currentTime = Time.realtimeSinceStartup;
        // The interval and the counters both cover the time since the last call. The first call,
        // at 5 s, measures from startup because lastStatsUpdate starts at 0. For example, 900
        // packets received over 30 s logs 30.0/s.
        float timeDelta = currentTime - lastStatsUpdate;
        
        float packetsPerSecondIn = packetsReceived / timeDelta;
        float packetsPerSecondOut = packetsSent / timeDelta;
        
        LogMessage($"📊 Server Stats - Players: {connectedPlayers.Count}/{maxPlayers} | " +
                   $"Packets In: {packetsPerSecondIn:F1}/s | Packets Out: {packetsPerSecondOut:F1}/s | " +
                   $"Tick: {tickCount} | Uptime: {TimeSpan.FromSeconds(currentTime):hh\\:mm\\:ss}");
        
        packetsReceived = 0;
        packetsSent = 0;
        lastStatsUpdate = currentTime;
    }
    
    void StopServer()
    {
        // Makes repeat calls return at once. Pause, focus loss and OnDestroy can each call this,
        // but only the first call does the work.
        if (!isRunning) return;
        
        LogMessage("🛑 Shutting down server...");
        // Cleared first so the receive and heartbeat loops stop, and so the closing socket's
        // exception is not logged.
        isRunning = false;
        
        // Send shutdown message to all players
        BroadcastToAll(new GamePacket
        {
            type = "SERVER_SHUTDOWN",
            data = new Dictionary<string, object> { ["reason"] = "Server is shutting down" }
        });
        
        // Close UDP server
        if (receiveThread != null && receiveThread.IsAlive)
        {
            // Waits at most one second for the receive thread.
            receiveThread.Join(1000);
        }
        
        udpServer?.Close();
        udpServer?.Dispose();
        
        // Unregister from master server
        StartCoroutine(UnregisterFromMasterServer());
        
        LogMessage("✅ Server stopped gracefully");
    }
    
    IEnumerator UnregisterFromMasterServer()
    {
        var unregisterData = new
        {
            serverId = serverId,
            status = "offline"
        };
        
        string json = JsonConvert.SerializeObject(unregisterData);
        byte[] bodyRaw = Encoding.UTF8.GetBytes(json);
        
        using (UnityWebRequest request = new UnityWebRequest($"{masterServerUrl}/api/v1/internal/servers/unregister", "POST"))
        {
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 5;
            
            yield return request.SendWebRequest();
        }
    }
    
    void OnDestroy()
    {
        StopServer();
    }
    
    void OnApplicationPause(bool pauseStatus)
    {
        // Pausing stops the server; nothing in this class starts it again on resume.
        if (pauseStatus)
        {
            StopServer();
        }
    }
    
    void OnApplicationFocus(bool hasFocus)
    {
        // ConfigureUnityForServer sets runInBackground to true, so this stops the server only if
        // that setting is later turned off.
        if (!hasFocus && headlessMode && !Application.runInBackground)
        {
            StopServer();
        }
    }
    
    void LogMessage(string message)
    {
        // Local time with milliseconds.
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER] {message}";
        
        Debug.Log(logEntry);
        // Each entry goes to both the Unity log and standard output.
        Console.WriteLine(logEntry);
    }
    
    void LogError(string message)
    {
        string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
        string logEntry = $"[{timestamp}] [SERVER ERROR] {message}";
        
        Debug.LogError(logEntry);
        Console.WriteLine(logEntry);
    }
    
    /// <summary>
    /// Get current server performance metrics
    /// </summary>
    public int GetPlayerCount() => connectedPlayers.Count;
    public float GetCurrentTickRate() => tickRate;
    /// <summary>
    /// Builds a new snapshot on each call; uptime is in seconds since application start.
    /// </summary>
    public ServerStatus GetServerStatus()
    {
        return new ServerStatus
        {
            serverId = serverId,
            isRunning = isRunning,
            playerCount = connectedPlayers.Count,
            maxPlayers = maxPlayers,
            uptime = Time.realtimeSinceStartup,
            tickCount = tickCount,
            tickRate = tickRate,
            port = serverPort
        };
    }
}

/// <summary>
/// Server-side player representation
/// </summary>
[Serializable]
public class ServerPlayer
{
    public string playerId;
    public string username;
    /// <summary>
    /// Replies and broadcasts go to this address, which is set at join.
    /// </summary>
    public IPEndPoint endPoint;
    /// <summary>
    /// The text of endPoint at join, compared with the sender of each later packet.
    /// </summary>
    public string clientKey;
    public Vector3 position;
    public Vector3 rotation;
    /// <summary>
    /// Time.realtimeSinceStartup of the last join, move or action, checked against the 30 s
    /// timeout.
    /// </summary>
    public float lastSeen;
    public bool isConnected;
    public Dictionary<string, object> customData = new Dictionary<string, object>();
}

/// <summary>
/// Server-side game object
/// </summary>
[Serializable]
public class ServerGameObject
{
    public int objectId;
    public string objectType;
    public Vector3 position;
    public Vector3 rotation;
    public Dictionary<string, object> properties = new Dictionary<string, object>();
}

/// <summary>
/// Queued network packet
/// </summary>
public class ReceivedPacket
{
    /// <summary>
    /// Carries one datagram from the receive thread to the main thread.
    /// </summary>
    public byte[] data;
    public IPEndPoint endPoint;
}

/// <summary>
/// Server status information
/// </summary>
[Serializable]
public class ServerStatus
{
    /// <summary>
    /// Filled by GetServerStatus from the server's current fields.
    /// </summary>
    public string serverId;
    public bool isRunning;
    public int playerCount;
    public int maxPlayers;
    public float uptime;
    public int tickCount;
    public float tickRate;
    public int port;
}
