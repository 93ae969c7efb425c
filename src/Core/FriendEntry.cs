/*
 * Immutable pairing of a platform ID with a display name for one saved friend.
 */
namespace FusionFriends.Core;

public sealed class FriendEntry
{
    public ulong PlatformId { get; }
    public string Name { get; }
    public FriendEntry(ulong platformId, string name) { PlatformId = platformId; Name = name; }
}
