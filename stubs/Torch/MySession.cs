// Stand-in for the Space Engineers world session; the host fills it.
namespace Sandbox.Game.World;

public sealed class MySession
{
    public static MySession Static { get; } = new();
    public int MaxPlayers { get; set; }
}
