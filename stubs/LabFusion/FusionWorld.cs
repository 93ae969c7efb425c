// Stand-in for the Fusion network around the mod: the layer, the local player and the lobbies, held in memory
// and filled in from a world file by the host, or by a test.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using LabFusion.Data;
using LabFusion.Network;
using LabFusion.Network.Proxy;
using LabFusion.Player;

namespace LabFusion.Utilities;

public sealed class FusionWorld
{
    private static readonly JsonSerializerOptions Options = new() { Converters = { new JsonStringEnumConverter() } };
    private NetworkLayer _layer;
    public static FusionWorld Current { get; set; } = new();

    public string Layer { get; set; } = "Steam";
    public uint ApplicationID { get; set; }
    public bool LoggedIn { get; set; }
    public ulong LocalId { get; set; }
    public string LocalName { get; set; }
    public List<ulong> Friends { get; set; } = new();
    public List<LobbyMetadataInfo> Lobbies { get; set; } = new();

    public NetworkLayer NetworkLayer => _layer ??= Layer == "Proxy" ? new ProxyNetworkLayer { World = this } : new SteamNetworkLayer { World = this };
    public LobbyInfo Lobby => Lobbies.Select(x => x.LobbyInfo).FirstOrDefault(x => x.PlayerList.Players.Any(p => p.PlatformID == LocalId));

    public static void Load(string file) => Current = JsonSerializer.Deserialize<FusionWorld>(File.ReadAllText(file), Options);

    public void Join(LobbyInfo lobby)
    {
        Lobby?.PlayerList.Players.RemoveAll(x => x.PlatformID == LocalId);
        lobby.PlayerList.Players.Add(new PlayerInfo { PlatformID = LocalId, Username = LocalName });
        Console.WriteLine("[LabFusion] Joined " + lobby.LobbyName);
    }
}
