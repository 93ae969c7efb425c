// Stand-in for Steamworks.SteamId: a Steam account id made from its number.
namespace Steamworks;

public readonly record struct SteamId(ulong Value)
{
    public static implicit operator SteamId(ulong value) => new(value);
}
