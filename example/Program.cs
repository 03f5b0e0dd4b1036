// The start: does Torch's part for the plugin (loads it, runs one session, calls Update) and no more.
// Arguments: the game file, the plugin's storage folder and the seconds the session runs.
using GarroTia.ServerList.Torch;
using NGPlugin.API;
using Newtonsoft.Json;
using NLog;
using Sandbox;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Torch;
using Torch.API;
using Torch.API.Managers;
using Torch.API.Session;
using Torch.Managers;
using Torch.Session;
using VRage.Game.ModAPI;

LogManager.Setup().LoadConfiguration(builder => builder.ForLogger().WriteToConsole());
var game = JsonConvert.DeserializeObject<Game>(File.ReadAllText(args[0]))!;
MySandboxGame.ConfigDedicated.ServerName = game.ServerName;
MySandboxGame.ConfigDedicated.Administrators = game.Administrators;
MyAPIGateway.Players.All.AddRange(game.Players);
MySession.Static.MaxPlayers = game.MaxPlayers;
MyAPIGateway.Physics.ServerSimulationRatio = game.SimSpeed;
var sessions = new TorchSessionManager();
var plugins = new PluginManager();
if (game.Nexus is not null)
{
    // Other plugins know NexusV3 by this Guid.
    plugins.Plugins[new Guid("28a12184-0422-43ba-a6e6-2e228611cca6")] = new TorchPluginBase();
    NexusAPI.Instance = game.Nexus;
}

var plugin = new Plugin { StoragePath = args[1] };
plugin.Init(new Host([sessions, plugins]));
sessions.State = TorchSessionState.Loaded;
for (var end = DateTime.UtcNow.AddSeconds(double.Parse(args[2])); DateTime.UtcNow < end; Thread.Sleep(100))
    plugin.Update();
sessions.State = TorchSessionState.Unloading;
sessions.State = TorchSessionState.Unloaded;
// The withdrawal goes out on the plugin's worker, and Dispose would cancel it if it came at once.
Thread.Sleep(2000);
plugin.Dispose();

sealed record Host(ManagerList Managers) : ITorchBase;

sealed record Game(string ServerName, List<string> Administrators, List<MyPlayer> Players, int MaxPlayers,
    float SimSpeed, NexusServerAPI? Nexus);
