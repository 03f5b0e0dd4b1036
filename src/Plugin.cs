/*
 * Publishes the server listing in two halves joined by the sync lock. Update runs on the game
 * loop, validates settings at most every 15 s, and stores an Outbound snapshot of the listing,
 * admin roster and current revision. RunAsync runs on a background task, takes that snapshot under
 * the same lock, sends it through Publisher, then waits up to 30 s or until Wake. Config edits
 * bump the revision and cancel any send in flight, and session changes drop the snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using NLog;
using Sandbox;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using Torch;
using Torch.API;
using Torch.API.Plugins;
using Torch.API.Session;
using Torch.API.Managers;
using Torch.Managers;
using Torch.Session;
using Torch.Views;
using VRage.Game.ModAPI;

namespace GarroTia.ServerList.Torch;

/// <summary>Publishes one complete, signed listing to the GarroTia directory.</summary>
public sealed class Plugin : TorchPluginBase, IWpfPlugin
{
    private static readonly Logger Log = LogManager.GetCurrentClassLogger();
    private Persistent<PluginConfig>? config;
    private Task? worker;
    private readonly object sync = new();
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Capacity 1: several Wake calls made before the worker waits collapse into a single early
    /// pass.
    /// </summary>
    private readonly SemaphoreSlim wake = new(0, 1);
    private readonly NexusIntegration nexus = new();
    private Outbound? outbound;
    /// <summary>
    /// Incremented on every config change; the worker sends an Outbound only while its Revision
    /// still matches, so a snapshot built before an edit is discarded.
    /// </summary>
    private long revision;
    /// <summary>
    /// Resetting this to default makes the next Update capture immediately instead of waiting out
    /// the 15 s throttle.
    /// </summary>
    private DateTimeOffset nextCapture;
    /// <summary>
    /// Linked into each send; it is cancelled and replaced when settings or the admin roster
    /// change, so an in-flight request is abandoned.
    /// </summary>
    private CancellationTokenSource transfers = new();
    private ITorchSessionManager? sessions;
    private bool disposed;
    // NexusV3 uses this immutable public mod API identifier.
    private static readonly Guid NexusV3 = new("28a12184-0422-43ba-a6e6-2e228611cca6");

    public override void Init(ITorchBase torch)
    {
        base.Init(torch);
        config = Persistent<PluginConfig>.Load(Path.Combine(StoragePath, "ServerList.cfg"), autoSave: true);
        config.Data.PropertyChanged += ConfigChanged;
        sessions = torch.Managers.GetManager<ITorchSessionManager>();
        sessions.SessionStateChanged += SessionChanged;
        worker = Task.Run(RunAsync);
        Log.Info("Server list ready. Enable sharing and set your public join address in the plugin configuration.");
    }

    private void SessionChanged(ITorchSession session, TorchSessionState state)
    {
        // Nexus data is dropped when the world unloads; Update calls Attach again once a session
        // is loaded.
        if (state is TorchSessionState.Unloading or TorchSessionState.Unloaded)
            nexus.Dispose();
        lock (sync)
        {
            outbound = null;
            nextCapture = default;
        }
        Wake();
    }

    /// <summary>
    /// Runs for each property edit. The save happens under the lock together with the token swap,
    /// and Wake lets the worker act on the new revision without waiting 30 s.
    /// </summary>
    private void ConfigChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) { lock (sync) { revision++; outbound = null; nextCapture = default; transfers.Cancel(); transfers.Dispose(); transfers = new(); config!.Save(); } Wake(); }

    public UserControl GetControl() => new PropertyGrid { DataContext = config!.Data };

    public override void Update()
    {
        if (disposed || sessions?.CurrentSession?.State != TorchSessionState.Loaded) return;
        nexus.Attach();
        lock (sync)
        {
            var now = DateTimeOffset.UtcNow;
            if (now < nextCapture) return;
            nextCapture = now.AddSeconds(15);
            var settings = config!.Data;
            if (!settings.Enabled) { outbound = null; return; }
            var name = string.IsNullOrWhiteSpace(settings.Name) ? MySandboxGame.ConfigDedicated.ServerName : settings.Name;
            // Keeps only 17-digit numeric ids and removes duplicates; any other administrator
            // entry is skipped.
            var admins = MySandboxGame.ConfigDedicated.Administrators
                .Where(id => id.Length == 17 && id.All(char.IsDigit) && ulong.TryParse(id, out _))
                .Distinct()
                .Select(id => new Admin("Steam", id)).ToArray();
            // The website accepts 1-100 admins; refresh later instead of publishing missing access.
            if (admins.Length is < 1 or > 100 || string.IsNullOrWhiteSpace(name) || name.Length > 128 || !ValidHost(settings.PublicHost)
                || settings.PublicPort is < 1 or > 65535) { outbound = null; return; }
            var players = new List<IMyPlayer>();
            MyAPIGateway.Players.GetPlayers(players, player => !player.IsBot);
            Cluster? cluster = null;
            // Cluster data is gathered only when the Nexus plugin is installed; a failed query
            // still reports a Nexus cluster with null counts.
            if (base.Torch.Managers.GetManager<PluginManager>().Plugins.ContainsKey(NexusV3))
            {
                try { nexus.RequestTopology(); cluster = nexus.Capture(); }
                catch (Exception exception) { cluster = new("Nexus", null, null); Log.Warn("Nexus status unavailable ({0}).", exception.GetType().Name); }
            }
            var listing = new Listing(string.Empty, name, settings.PublicHost, settings.PublicPort, now, true,
                players.Count, MySession.Static.MaxPlayers, Wire.Speed(MyAPIGateway.Physics.ServerSimulationRatio),
                "Torch", cluster);
            // For a cluster listing, sector counts replace the single-server player counts and
            // simulation speed.
            if (cluster is not null) listing = listing with { PlayersOnline = null, MaxPlayers = null, SimSpeed = null };
            // A changed admin roster aborts the send in flight and wakes the worker, so the new
            // roster goes out promptly.
            if (outbound is not null && !outbound.Admins.SequenceEqual(admins)) { transfers.Cancel(); transfers.Dispose(); transfers = new(); Wake(); }
            outbound = new(listing, admins, revision);
        }
    }

    /// <summary>
    /// Rejects empty hosts and hosts over 253 characters, strings Uri.CheckHostName does not
    /// recognise, localhost, the unspecified addresses, and loopback IPs such as 127.0.0.1. A DNS
    /// name fails IPAddress.TryParse and so passes on syntax alone.
    /// </summary>
    private static bool ValidHost(string? host) => host is {
        Length: > 0 and <= 253 } && Uri.CheckHostName(host) != UriHostNameType.Unknown && host != "localhost"
        && host is not ("0.0.0.0" or "::") && (!IPAddress.TryParse(host, out var address) || !IPAddress.IsLoopback(address));

    /// <summary>
    /// Release throws when the count is already 1; a signal is then already pending, so the
    /// exception is ignored.
    /// </summary>
    private void Wake() { try { wake.Release(); } catch (SemaphoreFullException) { } }

    private async Task RunAsync()
    {
        // Directory errors log privacy-safe detail; each accepted listing waits 30 s.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
            { BaseAddress = new Uri(Environment.GetEnvironmentVariable("SERVERLIST_DIRECTORY") ?? "https://directory.example/"), Timeout = TimeSpan.FromSeconds(15) };
        // Created lazily, so the identity path is touched only once there is something to send.
        Publisher? publisher = null;
        try
        {
            // Set when a real listing has been attempted, so a later missing snapshot triggers one
            // empty send to withdraw it. It is cleared only after that empty send completes, so a
            // failed withdrawal is retried.
            var attempted = false;
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    Outbound? current;
                    CancellationTokenSource delivery;
                    // Snapshot and replacement are serialized by sync to keep Listing/Admins/Revision together.
                    lock (sync)
                    {
                        // A snapshot is usable only while sharing is enabled and its revision is
                        // current.
                        current = config!.Data.Enabled && outbound?.Revision == revision ? outbound : null;
                        // Update refreshes every 15 s, so a listing older than 45 s means capture
                        // has stalled, and the listing is treated as absent.
                        if (current?.Listing.ObservedAtUtc < DateTimeOffset.UtcNow.AddSeconds(-45)) current = null;
                        delivery = CancellationTokenSource.CreateLinkedTokenSource(stop.Token, transfers.Token);
                    }
                    // Empty signed requests clear admission when Torch disables or goes offline.
                    using (delivery)
                    {
                        if (current is not null || attempted)
                        {
                            publisher ??= new Publisher(Path.Combine(StoragePath, "ServerListIdentity"), http);
                            if (current is not null) attempted = true;
                            await publisher.SendAsync(current?.Listing, current?.Admins ?? [], delivery.Token);
                            if (current is null) attempted = false;
                        }
                    }
                }
                catch (OperationCanceledException) { }
                catch (Exception exception) { Log.Warn("Server list update deferred ({0}).", exception.GetType().Name); }
                // Returns on Wake or after 30 s; cancelling stop throws here and ends the loop
                // through the outer catch.
                await wake.WaitAsync(TimeSpan.FromSeconds(30), stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        finally { publisher?.Dispose(); }
    }

    public override void Dispose()
    {
        // Order matters: handlers are unhooked and stop is cancelled before blocking on the
        // worker, and its token sources and semaphore are disposed only after it has finished.
        disposed = true;
        config!.Data.PropertyChanged -= ConfigChanged;
        sessions!.SessionStateChanged -= SessionChanged;
        nexus.Dispose();
        stop.Cancel();
        worker?.GetAwaiter().GetResult();
        transfers.Dispose(); stop.Dispose(); wake.Dispose();
        base.Dispose();
    }

    // Captured under sync by worker and dispatched outside it.
    private sealed record Outbound(Listing Listing, Admin[] Admins, long Revision);
}

/// <summary>Opt-in inputs restored from ServerList.cfg.</summary>
public sealed class PluginConfig : ViewModel
{
    private bool enabled;
    private string name = "";
    private string publicHost = "";
    /// <summary>
    /// Defaults leave sharing off and the host empty; an empty host fails ValidHost, so nothing is
    /// published until a host is set.
    /// </summary>
    private int publicPort = 27016;
    [global::System.ComponentModel.DataAnnotations.Display(Name = "Share server listing", Description =
        "Opt in to sharing public server metadata and the Steam admin roster with GarroTia. No logs or player identities are uploaded.")]
    public bool Enabled { get => enabled; set => SetValue(ref enabled, value); }

    [global::System.ComponentModel.DataAnnotations.Display(Name = "Community name", Description =
        "Public listing name. Empty uses the dedicated server name.")]
    public string Name { get => name; set => SetValue(ref name, value); }

    [global::System.ComponentModel.DataAnnotations.Display(Name = "Public join host", Description =
        "Public IP address or DNS name used by players. Do not use a private/internal address.")]
    public string PublicHost { get => publicHost; set => SetValue(ref publicHost, value); }

    [global::System.ComponentModel.DataAnnotations.Display(Name = "Public join port")]
    public int PublicPort { get => publicPort; set => SetValue(ref publicPort, value); }
}
