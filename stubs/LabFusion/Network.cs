// Stand-in for LabFusion's network layers, server state and matchmaking, all over the in-memory FusionWorld.
using System;
using System.Linq;
using LabFusion.Data;
using LabFusion.Utilities;
using Steamworks;

namespace LabFusion.Network;

public static class NetworkLayerManager
{
    public static NetworkLayer Layer => FusionWorld.Current.NetworkLayer;
    public static bool LoggedIn => FusionWorld.Current.LoggedIn;
}

public static class NetworkInfo
{
    public static bool HasServer => FusionWorld.Current.Lobby != null;
    public static bool IsHost => FusionWorld.Current.Lobby?.LobbyID == FusionWorld.Current.LocalId;
}

public abstract class NetworkLayer : IMatchmaker
{
    internal FusionWorld World { get; init; }
    public uint ApplicationID => World.ApplicationID;
    public IMatchmaker Matchmaker => this;
    public bool IsFriend(ulong id) => World.Friends.Contains(id);

    public void JoinServer(SteamId id)
    {
        var lobby = World.Lobbies.FirstOrDefault(x => x.LobbyInfo.LobbyID == id.Value);
        if (lobby == null) Console.WriteLine("[LabFusion] No server answered at " + id.Value);
        else World.Join(lobby.LobbyInfo);
    }

    /// <summary>
    /// The filters are ignored and the callback runs at once with every lobby, closed, full or
    /// private ones included, whereas Fusion's Steam matchmaker answers later from a Steam lobby
    /// query.
    /// </summary>
    void IMatchmaker.RequestLobbies(MatchmakerFilters filters, Action<IMatchmaker.MatchmakerCallbackInfo> callback) =>
        callback(new() { Lobbies = World.Lobbies.Select(x => new IMatchmaker.LobbyInfo { Lobby = x.LobbyInfo, Metadata = x }).ToArray() });
}

public sealed class SteamNetworkLayer : NetworkLayer { }

public interface IMatchmaker
{
    void RequestLobbies(MatchmakerFilters filters, Action<MatchmakerCallbackInfo> callback);

    public sealed class MatchmakerCallbackInfo
    {
        public LobbyInfo[] Lobbies { get; init; }
    }

    public sealed class LobbyInfo
    {
        public Data.LobbyInfo Lobby { get; init; }
        public LobbyMetadataInfo Metadata { get; init; }
    }
}

public sealed class MatchmakerFilters
{
    public static readonly MatchmakerFilters Empty = new();
}
