// Stand-in for LabFusion's Proxy SteamVR layer (Quest through Fusion Helper): the same in-memory network as Steam.
namespace LabFusion.Network.Proxy;

public sealed class ProxyNetworkLayer : NetworkLayer { }
