// Stand-in for the Space Engineers dedicated server's configuration; the host fills it.
using System.Collections.Generic;

namespace Sandbox;

public static class MySandboxGame
{
    public static DedicatedConfig ConfigDedicated { get; } = new();
}

public sealed class DedicatedConfig
{
    public string ServerName { get; set; } = "";
    public List<string> Administrators { get; set; } = [];
}
