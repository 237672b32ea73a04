using System;
using System.Collections.Generic;

/// <summary>
/// Network packet, sent to and from the clients as JSON
/// </summary>
[Serializable]
public class GamePacket
{
    /// <summary>
    /// Packet kind, as PLAYER_JOIN, PLAYER_MOVE or PING; other kinds are logged as unknown.
    /// </summary>
    public string type;
    public string playerId;
    public Dictionary<string, object> data;
}
