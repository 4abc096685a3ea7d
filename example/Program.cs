// The example: plays the game's part, on the stand-ins in stubs/, and that of a mod that calls PelriDex.
// Usage: solo | host PORT | join PORT; then one command a line on standard input.
using System.Collections.Concurrent;
using Il2Cpp;
using Il2CppFusion;
using Il2CppVehiclePhysics;
using MelonLoader;
using PelriDex;
using StandIn;

var mode = args switch
{
    ["solo"] => GameMode.Single,
    ["host", _] => GameMode.Host,
    ["join", _] => GameMode.Client,
    _ => (GameMode?)null,
};
if (mode == null)
{
    Console.Error.WriteLine("usage: solo | host PORT | join PORT");
    return 2;
}
Game.Said += what => Console.WriteLine("[Game] " + what);
// Single-player runs get port 0; host and join parse the second argument, and a non-numeric one
// makes int.Parse throw.
Game.Start(mode.Value, mode == GameMode.Single ? 0 : int.Parse(args[1]));
Console.WriteLine($"Started {args[0]} as player {Game.LocalPlayer}");

// Objects this example spawned, kept per kind so that despawn and destroy act on the most recent
// one of that kind.
var spawned = new Dictionary<string, List<UnityEngine.Object>> { ["car"] = new(), ["winch"] = new(), ["animal"] = new() };
// Only logs each add and removal reported by a tracked set; the Items it holds are read only by
// the diagnostics handler.
void Track<T>(Tracked<T> set, string kind) where T : UnityEngine.Object
{
    set.Added += _ => Console.WriteLine($"Added {kind}");
    set.Removed += _ => Console.WriteLine($"Removed {kind}");
}
Track(Tracking.Cars, "car");
Track(Tracking.Winches, "winch");
Track(Tracking.Animals, "animal");
Tracking.PlayerMoved += id => Console.WriteLine($"PlayerMoved {id}");

// Messages on the "chat" channel arrive here with the sending player, so a host sees a player's id
// and a player sees 1 for the host.
HillNet.Register<Chat>("chat", (_, from, chat) => Console.WriteLine($"Chat from {from.PlayerId}: {chat.Text}"));
HillNet.SessionReset += () => Console.WriteLine("SessionReset");
HillNet.HostReady += () => Console.WriteLine("HostReady");
HillNet.PlayerReady += p => Console.WriteLine($"PlayerReady {p.PlayerId}");
HillNet.PlayerLeft += id => Console.WriteLine($"PlayerLeft {id}");

Core.DiagnosticsRequested += () =>
{
    Console.WriteLine($"Items: {Tracking.Cars.Items.Count} cars, {Tracking.Winches.Items.Count} winches, {Tracking.Animals.Items.Count} animals");
    Console.WriteLine($"IsAuthority {HillNet.IsAuthority}, HostHas(chat) {HillNet.HostHas("chat")}");
    // Only a host asks about each other active player, and it skips itself because it is the local
    // player.
    if (HillNet.Runner is { IsServer: true } runner)
        foreach (var p in runner.ActivePlayers.Where(p => p.PlayerId != Game.LocalPlayer))
            Console.WriteLine($"PlayerHas({p.PlayerId}, chat) {HillNet.PlayerHas(p.PlayerId, "chat")}");
};

// A background thread feeds standard input into this queue so the main loop keeps ticking frames
// between commands; the null it adds last marks the end of input.
var lines = new BlockingCollection<string?>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;) lines.Add(line);
    lines.Add(null);
}) { IsBackground = true }.Start();

// Set by the quit command, so that reaching the end of input afterwards does not invoke
// OnApplicationDefiniteQuit a second time.
bool quit = false;
while (true)
{
    // All queued commands run before the next frame, so commands arriving together take effect in
    // the same frame.
    while (lines.TryTake(out var line))
    {
        if (line == null)
        {
            if (!quit) MelonEvents.OnApplicationDefiniteQuit.Invoke();
            return 0;
        }
        // At most three parts: "tell 2 hello there" gives word[1] = "2" and word[2] = "hello
        // there".
        var word = line.Split(' ', 3);
        switch (word[0])
        {
            case "diag": Core.RequestDiagnostics(); break;
            case "quit":
                quit = true;
                MelonEvents.OnApplicationDefiniteQuit.Invoke();
                break;
            case "spawn" when word[1] == "car": spawned["car"].Add(Game.Spawn<VehicleBase>()); break;
            case "spawn" when word[1] == "winch": spawned["winch"].Add(Game.Spawn<VehicleWinchSystem>()); break;
            case "spawn" when word[1] == "animal": spawned["animal"].Add(Game.Spawn<AnimalAI_Simple>()); break;
            // The winch stays in the list after despawning, so a later "destroy winch" still finds
            // it and destroys it too.
            case "despawn" when word[1] == "winch": Game.Despawn((VehicleWinchSystem)spawned["winch"][^1]); break;
            case "destroy":
                Game.Destroy(spawned[word[1]][^1]);
                // Drops the entry just destroyed, so the next destroy of that kind takes the one
                // spawned before it.
                spawned[word[1]].RemoveAt(spawned[word[1]].Count - 1);
                break;
            case "teleport": Game.Teleport(Game.LocalPlayer); break;
            case "jack": Game.Jack(Game.LocalPlayer); break;
            // The authority sends the text to every player, while any other machine can only send
            // it to the host; line[4..] strips the leading "say ".
            case "say" when HillNet.IsAuthority: HillNet.Broadcast("chat", new Chat { Text = line[4..] }); break;
            case "say": HillNet.SendToHost("chat", new Chat { Text = line[4..] }); break;
            case "tell": HillNet.SendTo(new PlayerRef { Raw = int.Parse(word[1]) }, "chat", new Chat { Text = word[2] }); break;
            default: Console.WriteLine("Unknown command: " + line); break;
        }
    }
    // One pass advances the game by a frame and then lets HillNet process pending network work,
    // about every 10 ms.
    Game.Frame();
    HillNet.Tick();
    Thread.Sleep(10);
}

/// <summary>
/// The chat payload: the tests show it travelling as JSON text holding its Text property.
/// </summary>
class Chat
{
    public string Text { get; set; } = "";
}
