/*
 * Checks FriendStore against real files in a fresh temp folder for each test, which Dispose
 * deletes, and builds a second store wherever a test must show what actually reached the disk.
 */
using FusionFriends.Core;

namespace FusionFriends.Tests;

public sealed class FriendStoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private string FilePath => Path.Combine(_dir, "FusionFriends", "friends.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void AddWritesTheFileAndANewStoreReadsItBack()
    {
        var store = new FriendStore(FilePath);
        // The name " Ana\n" is saved as Ana, and a new store reads both entries back in the order
        // they were added.
        Assert.True(store.Add(2, " Ana\n", 1));
        Assert.True(store.Add(3, "Ben", 1));
        Assert.Equal(new[] { "2 Ana", "3 Ben" }, new FriendStore(FilePath).Entries.Select(x => x.PlatformId + " " + x.Name));
    }

    [Fact]
    public void AddRefusesASavedIdAndTheLocalPlayersOwn()
    {
        var store = new FriendStore(FilePath);
        store.Add(2, "Ana", 1);
        Assert.False(store.Add(2, "Ana again", 1));
        // A duplicate is refused without an error, while the local player's own id sets LastError.
        Assert.Null(store.LastError);
        Assert.False(store.Add(1, "Me", 1));
        Assert.NotNull(store.LastError);
        Assert.Single(store.Entries);
    }

    [Fact]
    public void RemoveDeletesFromTheFileAndReportsAMissingFriend()
    {
        var store = new FriendStore(FilePath);
        store.Add(2, "Ana", 1);
        Assert.True(store.Remove(2));
        // The second Remove finds nothing and returns false with no error.
        Assert.False(store.Remove(2));
        Assert.Null(store.LastError);
        Assert.Empty(new FriendStore(FilePath).Entries);
    }

    [Fact]
    public void AFailedWriteTakesTheChangeBack()
    {
        // A plain file where the folder should be makes Save fail, so Add must take the entry
        // back.
        File.WriteAllText(Path.Combine(_dir, "FusionFriends"), "a file where the folder goes");
        var store = new FriendStore(FilePath);
        Assert.False(store.Add(2, "Ana", 1));
        Assert.NotNull(store.LastError);
        Assert.Empty(store.Entries);
    }

    [Fact]
    public void AnUnreadableFileIsPreservedReadOnlyUntilMendedAndReloaded()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, "[{\"PlatformId\":2,");
        var store = new FriendStore(FilePath);
        Assert.True(store.IsReadOnly);
        Assert.Contains(FilePath, store.LoadError);
        Assert.Empty(store.Entries);
        Assert.False(store.Add(3, "Ben", 1));
        Assert.NotNull(store.LastError);
        // The unreadable text is still in the file byte for byte after the refused Add.
        Assert.Equal("[{\"PlatformId\":2,", File.ReadAllText(FilePath));

        File.WriteAllText(FilePath, "[{\"PlatformId\":2,\"Name\":\"Ana\"}]");
        Assert.True(store.Reload());
        Assert.False(store.IsReadOnly);
        Assert.Null(store.LoadError);
        Assert.True(store.Add(3, "Ben", 1));
    }

    [Fact]
    public void SanitizeNameMakesAMenuSafeName()
    {
        // The bell and the tab are control characters and are dropped before the spaces are
        // trimmed.
        Assert.Equal("Ana B", FriendStore.SanitizeName("  Ana\u0007 B\t"));
        Assert.Equal(new string('x', 32), FriendStore.SanitizeName(new string('x', 40)));
        Assert.Equal("Player", FriendStore.SanitizeName(" \n"));
        Assert.Equal("Player", FriendStore.SanitizeName(null));
    }
}
