// Stand-in for the Space Engineers mod API gateway; the game state behind it is plain data that the host fills.
using VRage.Game.ModAPI;

namespace Sandbox.ModAPI;

public static class MyAPIGateway
{
    public static MyPlayerCollection Players { get; } = new();
    public static MyPhysics Physics { get; } = new();
    public static IMyUtilities Utilities { get; } = new MyUtilities();
}
