// Stand-in for LabFusion's players: the local player and the players of the lobby it is in.
using System.Collections.Generic;
using System.Linq;
using LabFusion.Utilities;

namespace LabFusion.Player;

public static class PlayerIDManager
{
    internal static List<PlayerInfo> Players => FusionWorld.Current.Lobby?.PlayerList.Players ?? new();
    public static ulong LocalPlatformID => FusionWorld.Current.LocalId;
    public static List<PlayerID> PlayerIDs => Players.Select(x => new PlayerID(x.PlatformID)).ToList();
    public static bool HasPlayerID(ulong id) => Players.Any(x => x.PlatformID == id);
}

public sealed class PlayerID
{
    public ulong PlatformID { get; }
    public bool IsValid => PlayerIDManager.HasPlayerID(PlatformID);
    public bool IsMe => PlatformID == PlayerIDManager.LocalPlatformID;
    public PlayerID(ulong platformId) => PlatformID = platformId;
}

public sealed class PlayerInfo
{
    public ulong PlatformID { get; set; }
    public string Username { get; set; }
    public PlayerInfo() { }
    public PlayerInfo(PlayerID id) => Username = PlayerIDManager.Players.First(x => x.PlatformID == id.PlatformID).Username;
}
