/*
 * Each test builds a LabFusion world and a friend file with Start, presses menu elements by name
 * with Press and confirms dialogs with Answer, calling OnUpdate after each step. The world, Menu
 * and MelonEnvironment are static and shared, which is why parallel runs are off. Assertions read
 * the open page's element names, the dialog title, the saved file and whether player 3 is in the
 * local player's lobby.
 */
using System.Reflection;
using BoneLib.BoneMenu;
using LabFusion.Data;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FusionFriends.Tests;

// Drives FriendMod as the host does, over the in-memory LabFusion stand-in; the local player is 1, the saved friend P3.
public sealed class FriendModTests : IDisposable
{
    private const string SavedP3 = "[{\"PlatformId\":3,\"Name\":\"P3\"}]";
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly MelonMod _mod = (MelonMod)Activator.CreateInstance(typeof(FriendMod).Assembly.GetCustomAttribute<MelonInfoAttribute>()!.SystemType)!;
    private string FilePath => Path.Combine(_dir, "FusionFriends", "friends.json");
    private string[] Names => Menu.CurrentPage.Elements.Select(x => x.ElementName).ToArray();

    /// <summary>
    /// Menu.Dialog is static, so it is cleared here, or a dialog left open would carry into the
    /// next test.
    /// </summary>
    public void Dispose() { _mod.OnDeinitializeMelon(); Menu.Dialog = null; Directory.Delete(_dir, true); }

    /// <summary>
    /// The lobby id is the host's id, which NetworkInfo.IsHost compares against, so Lobby(2, 2, 3,
    /// 1) is lobby 2 hosted by P2 and holding P2, P3 and the local P1.
    /// </summary>
    private static LobbyMetadataInfo Lobby(ulong host, params ulong[] players) => new()
    {
        LobbyInfo = new() { LobbyID = host, LobbyName = "Lobby " + host, PlayerList = new() { Players = players.Select(x => new PlayerInfo { PlatformID = x, Username = "P" + x }).ToList() } }
    };

    private void Start(string friends, params LobbyMetadataInfo[] lobbies) => Start(new() { ApplicationID = 250820, LoggedIn = true, LocalId = 1, LocalName = "P1", Lobbies = lobbies.ToList() }, friends);

    private void Start(FusionWorld world, string friends)
    {
        FusionWorld.Current = world;
        MelonEnvironment.UserDataDirectory = _dir;
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        if (friends != null) File.WriteAllText(FilePath, friends);
        _mod.OnInitializeMelon();
        Page.Root = new Page(null, "BoneMenu", Color.white);
        // Page.Root must be set before this OnUpdate, and the Press below then needs an element
        // named Fusion Friends on the root page, since First throws when none matches.
        _mod.OnUpdate();
        Menu.OpenPage(Page.Root);
        Press("Fusion Friends");
    }

    private void Press(string name)
    {
        // A missing name throws here, which fails the test at the step that expected the element.
        Menu.CurrentPage.Elements.First(x => x.ElementName == name).Press();
        _mod.OnUpdate();
    }

    private void Answer()
    {
        Menu.Answer(true);
        _mod.OnUpdate();
    }

    [Fact]
    public void AddFromLobbySavesThePlayer()
    {
        Start(null, Lobby(2, 2, 3, 1));
        Press("Add from lobby");
        Press("Add: P3");
        Assert.Equal("Friend saved", Menu.Dialog.Title);
        Assert.Equal(SavedP3, File.ReadAllText(FilePath));
        // P3 now shows as saved while P2 can still be added, and the local player 1 gets no entry.
        Assert.Equal(new[] { "Refresh players", "Add: P2", "Saved: P3" }, Names);
    }

    [Fact]
    public void SavedFriendsReloadRecoversAMendedFile()
    {
        Start("[{", Lobby(2, 2, 1));
        Press("Saved friends");
        Assert.Contains("Friend file needs recovery", Names);
        File.WriteAllText(FilePath, SavedP3);
        Press("Reload saved file");
        Assert.Equal("Friends reloaded", Menu.Dialog.Title);
        Assert.Equal(new[] { "P3", "Reload saved file" }, Names);
    }

    [Theory]
    [InlineData("Public", "Join friend?")]
    [InlineData("Private", "Lobby is restricted")]
    [InlineData("FriendsOnly", "Steam friendship required")]
    [InlineData("Full", "Lobby full")]
    [InlineData("Version", "Fusion versions differ")]
    [InlineData("Closed", "No listed lobby found")]
    public void JoinCurrentLobbyJoinsOnlyAnOpenCompatibleLobby(string kind, string dialog)
    {
        var lobby = Lobby(4, 4, 3);
        // Full, Version and Closed are not ServerPrivacy names, so they fall back to Public and
        // each row changes just one thing; Version raises the minor version by one.
        lobby.Privacy = Enum.TryParse<ServerPrivacy>(kind, out var privacy) ? privacy : ServerPrivacy.Public;
        lobby.Full = kind == "Full";
        lobby.VersionMinor += kind == "Version" ? 1 : 0;
        lobby.HasLobbyOpen = kind != "Closed";
        // The local player starts in lobby 5, so HasPlayerID(3) ends true only if the confirmed
        // dialog moved it into lobby 4, where P3 is.
        Start(SavedP3, Lobby(5, 5, 1), lobby);
        Press("Saved friends");
        Press("P3");
        Press("Join current lobby");
        Assert.Equal(dialog, Menu.Dialog.Title);
        Answer();
        Assert.Equal(kind == "Public", PlayerIDManager.HasPlayerID(3));
    }

    [Fact]
    public void JoinHostedLobbyConnectsToTheFriendsPrivateLobby()
    {
        var hosted = Lobby(3, 3);
        hosted.Privacy = ServerPrivacy.Private;
        // P3 hosts lobby 3 alone and the local player is in no lobby, so the join has to work on
        // the Proxy layer even though the lobby is Private.
        Start(new() { Layer = "Proxy", ApplicationID = 250820, LoggedIn = true, LocalId = 1, Lobbies = { hosted } }, SavedP3);
        Press("Saved friends");
        Press("P3");
        Press("Join hosted lobby");
        Assert.Equal("Join friend?", Menu.Dialog.Title);
        Answer();
        Assert.True(PlayerIDManager.HasPlayerID(3));
    }

    [Fact]
    public void RemoveSavedFriendDeletesItAfterConfirming()
    {
        Start(SavedP3);
        Press("Saved friends");
        Press("P3");
        Press("Remove saved friend");
        Answer();
        // With no saved friend left, the page shows only a hint and the reload entry, and the file
        // holds an empty list.
        Assert.Equal(new[] { "Add each other in the same lobby first", "Reload saved file" }, Names);
        Assert.Equal("[]", File.ReadAllText(FilePath));
    }

    [Theory]
    [InlineData(false, 250820u)]
    [InlineData(true, 480u)]
    public void JoiningNeedsALoggedInSupportedLayer(bool loggedIn, uint application)
    {
        Start(new() { ApplicationID = application, LoggedIn = loggedIn, LocalId = 1, Lobbies = { Lobby(3, 3) } }, SavedP3);
        Press("Saved friends");
        Press("P3");
        Press("Join hosted lobby");
        Assert.Equal("Connect to Fusion", Menu.Dialog.Title);
        Assert.False(PlayerIDManager.HasPlayerID(3));
    }
}
