// Stand-in for LabFusion's lobby data: what a listed lobby says of itself, and joining it.
using System;
using System.Collections.Generic;
using LabFusion.Player;
using LabFusion.Utilities;

namespace LabFusion.Data;

public enum ServerPrivacy { Public, Private, FriendsOnly, Hidden }

public sealed class LobbyMetadataInfo
{
    public bool HasLobbyOpen { get; set; } = true;
    public bool Full { get; set; }
    public ServerPrivacy Privacy { get; set; }
    public int VersionMajor { get; set; } = FusionMod.Version.Major;
    public int VersionMinor { get; set; } = FusionMod.Version.Minor;
    public LobbyInfo LobbyInfo { get; set; }
    /// <summary>
    /// Joining here only moves the local player into the lobby's in-memory player list, and nothing
    /// connects.
    /// </summary>
    public Action CreateJoinDelegate(LobbyInfo lobby) => () => FusionWorld.Current.Join(lobby);
}

public sealed class LobbyInfo
{
    public ulong LobbyID { get; set; }
    public string LobbyName { get; set; }
    public int MaxPlayers { get; set; } = 8;
    public PlayerList PlayerList { get; set; } = new();
    public int PlayerCount => PlayerList.Players.Count;
}

public sealed class PlayerList
{
    public List<PlayerInfo> Players { get; set; } = new();
}
