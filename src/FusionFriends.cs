/*
 * Adds a BoneMenu section for saving players met in a Fusion lobby and later joining them, either
 * by searching the listed lobbies or by connecting straight to the friend's hosted server.
 * OnUpdate builds the menu once the root page exists. It also watches the network layer, local ID
 * and login state, times out searches, and runs queued actions on the update loop. Lobby search
 * results come back through a callback that only enqueues work, and CompleteSearch filters them
 * before ConfirmAndJoin shows a dialog or joins. The shared counter _requestSerial is bumped by
 * cancels, reloads, removals, friend selection and new requests, so any callback or dialog that
 * captured an older value does nothing.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using BoneLib.BoneMenu;
using FusionFriends.Core;
using LabFusion;
using LabFusion.Network;
using LabFusion.Data;
using LabFusion.Player;
using LabFusion.Utilities;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

[assembly: MelonInfo(typeof(FusionFriends.FriendMod), "Fusion Friends", "0.1.0")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]

namespace FusionFriends;

public sealed class FriendMod : MelonMod
{
    private static readonly Color Accent = new(.20f, .85f, 1f);
    /// <summary>
    /// Work handed back from matchmaker callbacks; the concurrent queue lets a callback enqueue
    /// from any thread while OnUpdate drains it.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThread = new();
    private FriendStore _store = default!;
    /// <summary>
    /// _detail is constructed directly rather than through CreatePage and is reached only when
    /// OpenFriend opens it.
    /// </summary>
    private Page _root = default!, _players = default!, _friends = default!, _detail = default!;
    private FunctionElement? _status;
    /// <summary>
    /// Last seen layer, local ID and login state; a change in any of them cancels or invalidates
    /// pending requests in OnUpdate.
    /// </summary>
    private NetworkLayer? _observedLayer;
    private ulong _observedLocalId;
    private bool _observedLoggedIn;
    /// <summary>
    /// _requestSerial marks which search result or dialog is current; _transportSerial identifies
    /// the newest RequestLobbies call, so only its callback clears _transportBusy.
    /// </summary>
    private int _requestSerial, _transportSerial;
    /// <summary>
    /// Matchmaker whose RequestLobbies callback has not come back yet; while _transportBusy is set,
    /// a new search on that matchmaker is refused even if the search itself was canceled.
    /// </summary>
    private IMatchmaker? _busyMatchmaker;
    private bool _transportBusy;
    private bool _searching, _ready, _stopped;
    /// <summary>
    /// _joinCooldownUntil is set 10 seconds ahead when a confirmed join runs, and CanJoin refuses
    /// joins until then.
    /// </summary>
    private DateTime _searchStarted, _joinCooldownUntil;

    public override void OnInitializeMelon()
    {
        var file = Path.Combine(MelonEnvironment.UserDataDirectory, "FusionFriends", "friends.json");
        _store = new FriendStore(file);
        LoggerInstance.Msg("Fusion Friends 0.1.0 loaded. Friend list: " + file);
        // A read-only store is reported here once; RefreshFriends also adds a recovery entry that
        // shows LoadError.
        if (_store.IsReadOnly) LoggerInstance.Warning("Friend list was preserved and is read-only: " + _store.LoadError);
    }

    public override void OnUpdate()
    {
        if (_stopped) return;
        // The root page may not exist at initialization, so the menu is built on the first frame
        // where it does, and only once.
        if (!_ready && Page.Root != null) { CreateMenu(); _ready = true; }

        var layer = NetworkLayerManager.Layer;
        var localId = PlayerIDManager.LocalPlatformID;
        var loggedIn = NetworkLayerManager.LoggedIn;
        // A connection change cancels an active search; otherwise it still bumps the serial so
        // join dialogs opened under the old connection are ignored.
        if (layer != _observedLayer || localId != _observedLocalId || loggedIn != _observedLoggedIn)
        {
            if (_searching) CancelSearch("Search canceled: Fusion connection changed.");
            else _requestSerial++;
            _observedLayer = layer; _observedLocalId = localId; _observedLoggedIn = loggedIn;
        }
        // A timeout clears only the search state, not _transportBusy, so FindCurrentLobby keeps
        // refusing that matchmaker until its callback arrives.
        if (_searching && DateTime.UtcNow - _searchStarted > TimeSpan.FromSeconds(45))
            CancelSearch("Search timed out. If a new search is blocked, log out and back into Fusion.");

        // At most 16 queued actions run per frame and the rest wait; each runs in its own try so
        // one failure does not stop the others.
        for (var count = 0; count < 16 && _mainThread.TryDequeue(out var action); count++)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Fail("Friend action failed", ex);
            }
        }
    }

    public override void OnDeinitializeMelon()
    {
        // Along with _stopped, the bumped serial makes late callbacks and dialog confirmations
        // return early.
        _stopped = true; _requestSerial++;
        Menu.OnPageOpened -= OnPageOpened;
    }

    private void CreateMenu()
    {
        _root = Page.Root.CreatePage("Fusion Friends", Accent);
        // _status is the first root entry and also serves as the status line that SetStatus
        // renames.
        _status = _root.CreateFunction("Save each other once to join without codes", Color.white, () =>
            Tell("Fusion Friends", "Join the same lobby once. In Add from lobby, each of you selects the other person's name. Your lists save automatically on your own devices."));
        _players = _root.CreatePage("Add from lobby", Accent);
        _friends = _root.CreatePage("Saved friends", Accent);
        _detail = new Page(_root, "Friend", Accent);
        _root.CreateFunction("How joining works", Color.white, () =>
            Tell("Joining friends", "Join current lobby searches listed lobbies, even when your friend is not the host. Join hosted lobby connects directly when your friend is hosting. Normal lobby permissions and capacity still apply."));
        // Subscribed only after the pages exist, since OnPageOpened compares against them.
        Menu.OnPageOpened += OnPageOpened;
        RefreshPlayers(); RefreshFriends();
    }

    private void OnPageOpened(Page page)
    {
        try
        {
            if (page == _players) RefreshPlayers();
            else if (page == _friends) RefreshFriends();
        }
        catch (Exception ex) { Fail("Menu refresh failed", ex); }
    }

    private bool CheckConnection()
    {
        // Requires login, a supported layer and a non-zero local platform ID.
        if (!NetworkLayerManager.LoggedIn || !IsSupported(NetworkLayerManager.Layer) || PlayerIDManager.LocalPlatformID == 0)
        {
            Tell("Connect to Fusion", "Use SteamVR on PC or Proxy SteamVR with Fusion Helper on Quest, then log in to Fusion. This build supports that matching pair of network layers.");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only the Steam layer or the proxy layer is accepted, each with the same fixed ApplicationID;
    /// any other layer returns false.
    /// </summary>
    private static bool IsSupported(NetworkLayer layer) => layer is SteamNetworkLayer steam
        ? steam.ApplicationID == 250820
        : layer is LabFusion.Network.Proxy.ProxyNetworkLayer proxy && proxy.ApplicationID == 250820;

    private void RefreshPlayers()
    {
        // The page is rebuilt from scratch each time, starting with its own refresh entry.
        _players.RemoveAll();
        _players.CreateFunction("Refresh players", Color.white, RefreshPlayers);
        if (!NetworkInfo.HasServer || !IsSupported(NetworkLayerManager.Layer))
        {
            _players.CreateFunction("Join a Fusion lobby together first", Color.gray, () => Tell("Meet once", "Join the same Fusion lobby once, then select your friend's name here. Each of you saves the other person on your own device."));
            return;
        }
        var added = 0;
        foreach (var player in PlayerIDManager.PlayerIDs.ToArray())
        {
            // Skips invalid IDs and the local player.
            if (player is not { IsValid: true, IsMe: false }) continue;
            var id = player.PlatformID;
            string name;
            // If the username lookup throws, "Player" is used; the name goes through SanitizeName
            // either way.
            try { name = new PlayerInfo(player).Username; }
            catch { name = "Player"; }
            name = FriendStore.SanitizeName(name);
            // Saved players are still listed in gray, and selecting one still calls AddFriend,
            // where the store's Add decides the outcome.
            var saved = _store.Entries.Any(x => x.PlatformId == id);
            _players.CreateFunction((saved ? "Saved: " : "Add: ") + name, saved ? Color.gray : Accent, () => AddFriend(id, name));
            added++;
        }
        // added counts the listed players, so zero means no valid remote players were found.
        if (added == 0) _players.CreateFunction("No other players in this lobby", Color.gray, RefreshPlayers);
    }

    private void AddFriend(ulong id, string name)
    {
        if (!CheckConnection()) return;
        // The lobby may have changed since the page was built, so the player is checked again when
        // selected.
        if (!NetworkInfo.HasServer || !PlayerIDManager.HasPlayerID(id)) { Tell("Player left", "Refresh players and select someone who is still in your lobby."); return; }
        // The local platform ID is passed along with the friend; on false, LastError is shown, or
        // a duplicate is assumed when it is null.
        if (!_store.Add(id, name, PlayerIDManager.LocalPlatformID)) { Tell("Friend not added", _store.LastError ?? "This player is already saved."); return; }
        RefreshPlayers(); RefreshFriends(); SetStatus("Saved " + name);
        Tell("Friend saved", name + " is saved on this device. Have them save you too so they can join you.");
    }

    private void RefreshFriends()
    {
        _friends.RemoveAll();
        // Each entry captures its own FriendEntry, so its detail page uses the object from when
        // the list was built.
        foreach (var friend in _store.Entries) _friends.CreateFunction(friend.Name, Accent, () => OpenFriend(friend));
        if (_store.Entries.Count == 0) _friends.CreateFunction("Add each other in the same lobby first", Color.gray, () => Menu.OpenPage(_players));
        if (_store.IsReadOnly) _friends.CreateFunction("Friend file needs recovery", Color.yellow, () => Tell("Friend file preserved", _store.LoadError));
        // Reloading bumps the serial and clears _searching first, so results for friends from the
        // old list are dropped; success shows a confirmation, failure shows LoadError.
        _friends.CreateFunction("Reload saved file", Color.white, () => { _requestSerial++; _searching = false; var ok = _store.Reload(); RefreshFriends(); Tell(ok ? "Friends reloaded" : "Friend file preserved", ok ? "The saved list was reloaded from this device." : _store.LoadError); });
    }

    private void OpenFriend(FriendEntry friend)
    {
        // Selecting a friend ends any search or pending join dialog for the previous one.
        if (_searching) CancelSearch("Search canceled: another friend was selected.");
        else _requestSerial++;
        // One page is shared by all friends, so it is emptied and renamed each time.
        _detail.RemoveAll();
        _detail.Name = friend.Name;
        _detail.CreateFunction("Join current lobby", Accent, () => FindCurrentLobby(friend));
        _detail.CreateFunction("Join hosted lobby", Accent, () => JoinHostedLobby(friend));
        _detail.CreateFunction("What is the difference?", Color.white, () => Tell("Join options", "Current lobby searches for your friend in public or visible friends-only lobbies. Hosted lobby connects to your friend's own server, including a private server they are hosting. If they are in somebody else's private lobby, request an invitation or code from its host."));
        _detail.CreateFunction("Remove saved friend", Color.red, () => Menu.DisplayDialog("Remove friend?", "Remove " + friend.Name + " from this device's saved list?", null,
            () => RemoveFriend(friend), () => { }));
        Menu.OpenPage(_detail);
    }

    private void RemoveFriend(FriendEntry friend)
    {
        // A failed removal leaves the serial and search state unchanged.
        if (!_store.Remove(friend.PlatformId)) { Tell("Friend not removed", _store.LastError ?? "The friend could not be removed."); return; }
        // Invalidates searches and dialogs that could still target the removed friend.
        _requestSerial++;
        _searching = false;
        RefreshFriends(); SetStatus("Friend removed");
        Menu.OpenPage(_friends);
    }

    /// <summary>
    /// Called both before a request starts and again when its result or confirmation arrives, since
    /// the list, lobby or connection can change in between.
    /// </summary>
    private bool CanJoin(FriendEntry friend)
    {
        if (!CheckConnection()) return false;
        // Matches by PlatformId, so an entry from an old page still passes if the same ID is saved
        // again.
        if (!_store.Entries.Any(x => x.PlatformId == friend.PlatformId)) { Tell("Friend removed", "Choose a friend from your saved list."); return false; }
        if (friend.PlatformId == PlayerIDManager.LocalPlatformID) { Tell("Same Steam account", "This saved ID is your current Steam account. You each need a separate Steam account, including the account used by Fusion Helper."); return false; }
        if (NetworkInfo.HasServer && PlayerIDManager.HasPlayerID(friend.PlatformId)) { Tell("Already together", friend.Name + " is already in your current lobby."); return false; }
        if (DateTime.UtcNow < _joinCooldownUntil) { Tell("Connecting", "Wait for Fusion's connection attempt before trying again."); return false; }
        return true;
    }

    private void FindCurrentLobby(FriendEntry friend)
    {
        if (!CanJoin(friend)) return;
        if (_searching) { Tell("Search in progress", "Wait for the current lobby search to finish."); return; }
        var layer = NetworkLayerManager.Layer;
        var matchmaker = layer.Matchmaker;
        if (matchmaker == null) { Tell("Matchmaking unavailable", "Finish logging in to Fusion and check Fusion Helper."); return; }
        // A canceled or timed-out search can leave its RequestLobbies call outstanding; a new
        // search on the same matchmaker waits for it, while a different matchmaker can search at
        // once.
        if (_transportBusy && matchmaker == _busyMatchmaker)
        {
            Tell("Previous search finishing", "Wait for the previous Fusion search to return. If Fusion Helper timed out, log out and back into Fusion before searching again.");
            return;
        }
        // Example: search A gets transportSerial 1 and times out, then after a relogin search B
        // gets 2; when A's callback finally arrives, 1 != 2, so it leaves B's busy flag alone.
        var serial = ++_requestSerial;
        var transportSerial = ++_transportSerial;
        _busyMatchmaker = matchmaker; _transportBusy = true;
        _searching = true; _searchStarted = DateTime.UtcNow;
        SetStatus("Searching for " + friend.Name + "...");
        try
        {
            // The callback only enqueues, so the result is handled during a later OnUpdate.
            matchmaker.RequestLobbies(MatchmakerFilters.Empty, result => _mainThread.Enqueue(() =>
            {
                // The busy flag is cleared before CompleteSearch, which may still discard the
                // result as stale.
                if (transportSerial == _transportSerial) _transportBusy = false;
                CompleteSearch(serial, layer, friend, result);
            }));
        }
        catch (Exception ex) { CancelSearch("Lobby search failed"); Fail("Lobby search failed", ex); }
    }

    private void CompleteSearch(int serial, NetworkLayer layer, FriendEntry friend, IMatchmaker.MatchmakerCallbackInfo result)
    {
        // The result is stale if the mod stopped, a later request bumped the serial, or the layer
        // changed.
        if (_stopped || serial != _requestSerial || layer != NetworkLayerManager.Layer) return;
        _searching = false;
        // The join rules are checked again because the result can arrive many seconds after the
        // request.
        if (!CanJoin(friend)) return;
        // A null lobby list counts as empty. A lobby matches if it is open, has lobby info, and
        // either its LobbyID is the friend's ID or its player list contains them; duplicates
        // sharing a LobbyID keep the first.
        var matches = (result.Lobbies ?? Array.Empty<IMatchmaker.LobbyInfo>())
            .Where(x => x.Metadata.HasLobbyOpen && x.Metadata.LobbyInfo != null)
            .Where(x => x.Metadata.LobbyInfo.LobbyID == friend.PlatformId ||
                x.Metadata.LobbyInfo.PlayerList?.Players?.Any(p => p != null && p.PlatformID == friend.PlatformId) == true)
            .GroupBy(x => x.Metadata.LobbyInfo.LobbyID).Select(g => g.First()).ToArray();
        if (matches.Length == 0)
        {
            SetStatus("No listed lobby found for " + friend.Name);
            Tell("No listed lobby found", "Your friend may be offline, hosting privately, or in an unlisted lobby. If they are hosting, select Join hosted lobby. If somebody else hosts a private lobby, ask that host for an invitation or code.");
            return;
        }
        // Two or more distinct lobbies containing the friend are treated as an unsettled listing,
        // and none is joined.
        if (matches.Length > 1) { SetStatus("Lobby listing is updating"); Tell("Multiple listings", "Fusion returned more than one lobby for this player. Wait a few seconds and search again."); return; }

        var match = matches[0];
        var metadata = match.Metadata;
        var info = metadata.LobbyInfo;
        // Checks run in the order privacy, capacity, version, friendship; the first failure is
        // reported and the rest are skipped.
        if (metadata.Privacy is ServerPrivacy.Private or ServerPrivacy.Hidden)
        {
            Tell("Lobby is restricted", "Request an invitation or code from the host.");
            return;
        }
        // Full if the metadata says so or the count has reached the maximum, for example 8 of 8.
        if (metadata.Full || info.PlayerCount >= info.MaxPlayers) { Tell("Lobby full", "Wait for a place to open in your friend's lobby."); return; }
        // Only the major and minor versions must match.
        if (metadata.VersionMajor != FusionMod.Version.Major || metadata.VersionMinor != FusionMod.Version.Minor)
        {
            Tell("Fusion versions differ", "Your friend's lobby uses a different Fusion version. Use compatible Fusion versions before joining.");
            return;
        }
        // A friends-only lobby needs its host to be a friend on the network layer itself; the
        // saved list does not count.
        if (metadata.Privacy == ServerPrivacy.FriendsOnly && !layer.IsFriend(info.LobbyID))
        {
            Tell("Steam friendship required", "This lobby is friends-only. Its host must add the Steam account you use for Fusion, including the account used by Fusion Helper. Saving someone here does not change Steam's friends list.");
            return;
        }
        // A missing Lobby object and a null delegate both end in the same message.
        var join = match.Lobby == null ? null : metadata.CreateJoinDelegate(match.Lobby);
        if (join == null) { Tell("Join unavailable", "The current network layer did not provide a join action."); return; }
        ConfirmAndJoin(friend, layer, join, "Join " + friend.Name + " in " + FriendStore.SanitizeName(info.LobbyName) + "?");
    }

    private void JoinHostedLobby(FriendEntry friend)
    {
        if (!CanJoin(friend)) return;
        // A direct join ends any pending search so its late result cannot open a second dialog.
        if (_searching) CancelSearch("Search canceled for direct join");
        else _requestSerial++;
        var layer = NetworkLayerManager.Layer;
        // Joins by the friend's platform ID on the Steam or proxy layer; any other layer yields
        // null, though CanJoin has already required a supported one.
        Action? join = layer switch
        {
            SteamNetworkLayer steam => () => steam.JoinServer(friend.PlatformId),
            LabFusion.Network.Proxy.ProxyNetworkLayer proxy => () => proxy.JoinServer(friend.PlatformId),
            _ => null
        };
        if (join == null) return;
        // alwaysConfirm forces a dialog even when the player is not in a lobby.
        ConfirmAndJoin(friend, layer, join, "Connect to " + friend.Name + "'s hosted lobby? They must be online and hosting. If they joined another person's lobby, use Join current lobby instead.", alwaysConfirm: true);
    }

    private void ConfirmAndJoin(FriendEntry friend, NetworkLayer layer, Action join, string message, bool alwaysConfirm = false)
    {
        // The serial and local ID are captured now; the confirm action aborts if either one, or
        // the layer, has changed, or if CanJoin fails at that point.
        var serial = _requestSerial;
        var localId = PlayerIDManager.LocalPlatformID;
        // Outside a lobby, a join from a search runs immediately without a dialog.
        if (alwaysConfirm || NetworkInfo.HasServer)
        {
            if (NetworkInfo.IsHost) message += " Leaving your hosted lobby will disconnect its other players.";
            else if (NetworkInfo.HasServer) message += " This leaves your current lobby.";
            Menu.DisplayDialog("Join friend?", message, null, () =>
            {
                if (_stopped || serial != _requestSerial || localId != PlayerIDManager.LocalPlatformID || layer != NetworkLayerManager.Layer || !CanJoin(friend)) return;
                try
                {
                    // The serial is bumped before joining so other open dialogs and search results
                    // become stale, and the cooldown blocks repeat attempts for 10 seconds.
                    _requestSerial++;
                    _searching = false;
                    _joinCooldownUntil = DateTime.UtcNow.AddSeconds(10);
                    join();
                    SetStatus("Connection requested for " + friend.Name);
                }
                catch (Exception ex) { Fail("Connection request failed", ex); }
            }, () => { });
        }
        else join();
    }

    /// <summary>
    /// Cancels only by making the serial stale; an outstanding transport call still returns and
    /// clears its own busy flag.
    /// </summary>
    private void CancelSearch(string message) { _requestSerial++; _searching = false; SetStatus(message); }
    /// <summary>
    /// Before the menu exists, status text goes only to the log.
    /// </summary>
    private void SetStatus(string message) { if (_status != null) _status.ElementName = message; LoggerInstance.Msg(message); }
    /// <summary>
    /// A null message, such as a missing LoadError, shows fallback text.
    /// </summary>
    private static void Tell(string title, string message) => Menu.DisplayDialog(title, message ?? "No details available.", null, () => { }, () => { });
    /// <summary>
    /// Logs only the exception type and message, clears _searching and shows a generic dialog;
    /// _requestSerial is not bumped here.
    /// </summary>
    private void Fail(string title, Exception ex)
    {
        LoggerInstance.Error(title + ": " + ex.GetType().Name + ": " + ex.Message);
        _searching = false;
        SetStatus(title);
        Tell(title, "Check the MelonLoader log for details. No join was confirmed by this mod.");
    }
}
