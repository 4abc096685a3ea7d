/*
 * Runs HillNet with this test process as host and the example program as a child process joining
 * as player 2. It checks the handshake both ways, message delivery, the filtering of incoming
 * reliable data, the player-left notice, the limit on unanswered hellos and behaviour after
 * quitting. The constructor registers a "chat" handler that records "sender: text" in got, so each
 * test sees only what reached this process.
 */
using System.Text;
using Il2Cpp;
using Il2CppFusion;
using Il2CppFusion.Sockets;
using Il2CppVehiclePhysics;
using PelriDex;
using StandIn;
using Xunit;

public class NetTests
{
    private readonly List<string> got = new();

    public NetTests() => HillNet.Register<Chat>("chat", (_, from, chat) => got.Add($"{from.PlayerId}: {chat.Text}"));

    [Fact]
    public void Session_HandshakeBothWays_AndResetOnEachChange()
    {
        int resets = 0;
        var ready = new List<int>();
        HillNet.SessionReset += () => resets++;
        HillNet.PlayerReady += p => ready.Add(p.PlayerId);
        // Starting the session gives one SessionReset, and the child is reported ready as player 2
        // once its handshake completes.
        using var player = Play.HostWithPlayer();
        Assert.Equal(1, resets);
        Assert.Equal(new[] { 2 }, ready);
        Assert.True(HillNet.IsAuthority);
        Assert.True(HillNet.Runner!.IsServer);
        player.Send("diag");
        Play.Until(() => player.Saw("IsAuthority False, HostHas(chat) True"));

        // Leaving is also a session change: it gives a second reset, clears Runner and forgets
        // what player 2 announced.
        Game.Leave();
        Play.Until(() => resets == 2);
        Assert.Null(HillNet.Runner);
        Assert.False(HillNet.PlayerHas(2, "chat"));
    }

    [Fact]
    public void Messages_ReachTheHandlerOnTheOtherMachine()
    {
        using var player = Play.HostWithPlayer();
        player.Send("say up");
        Play.Until(() => got.Contains("2: up"));

        HillNet.SendTo(new PlayerRef { Raw = 2 }, "chat", new Chat { Text = "one" });
        // Of these four sends only "one" and "all" reach the child: the exclusion skips player 2
        // and the child registered no "other" channel, which is why Count("Chat from") is 2.
        HillNet.Broadcast("chat", new Chat { Text = "skipped" }, exceptPlayerId: 2);
        HillNet.Broadcast("other", new Chat { Text = "unannounced" });
        HillNet.Broadcast("chat", new Chat { Text = "all" });
        Play.Until(() => player.Saw("Chat from 1: all"));
        Assert.Equal(1, player.Count("Chat from 1: one"));
        Assert.Equal(2, player.Count("Chat from"));
    }

    [Fact]
    public void Received_BadOrOtherVersionOrUnknownChannelDropped_GameDataPassedOn()
    {
        var game = new List<string>();
        Game.Said += game.Add;
        Game.Start(GameMode.Host, Play.FreePort());
        var runner = Game.Session!.Runner;
        void Receive(int k0, int k1, string data) => OverlandNetworkRunner.Instance!.OnReliableDataReceived(
            runner, new PlayerRef { Raw = 2 }, ReliableKey.FromInts(k0, k1), Encoding.UTF8.GetBytes(data));
        // Key 0 set to this value marks PelriDex's own traffic and key 1 its format version.
        const int ours = 0x4F544843;
        // Only this well-formed version-1 message for a registered channel reaches got; "[1]",
        // "not json", version 2 and channel "other" are dropped silently.
        Receive(ours, 1, """{"T":"msg","C":"chat","J":"{\"Text\":\"ok\"}"}""");
        Receive(ours, 1, """{"T":"msg","C":"chat","J":"[1]"}""");
        Receive(ours, 1, "not json");
        Receive(ours, 2, """{"T":"msg","C":"chat","J":"{\"Text\":\"v2\"}"}""");
        Receive(ours, 1, """{"T":"msg","C":"other","J":"{\"Text\":\"other\"}"}""");
        // A different key 0 is passed on to the game's own handler, which reports the 4 bytes of
        // "game".
        Receive(7, 1, "game");
        Game.Said -= game.Add;
        Assert.Equal(new[] { "2: ok" }, got);
        Assert.Equal(new[] { "got reliable data from player 2: 4 bytes" }, game);
    }

    [Fact]
    public void PlayerLeft_OnceWhenAPlayerLeaves()
    {
        var left = new List<int>();
        HillNet.PlayerLeft += left.Add;
        var player = Play.HostWithPlayer();
        // Closing the child's input makes its reader queue the end-of-input marker, so the child
        // quits and exits, and the host should report PlayerLeft for player 2 exactly once.
        player.Process.StandardInput.Close();
        Play.Until(() => left.Count > 0 && player.Process.HasExited);
        Play.Until(() => true);
        Assert.Equal(new[] { 2 }, left);
        Assert.False(HillNet.PlayerHas(2, "chat"));
    }

    [Fact]
    public void Hello_AtMostSixTimes_OnJoiningAndOwnCarSpawns_WhenTheHostDoesNotAnswer()
    {
        int port = Play.FreePort();
        using var host = new Child($"host {port}");
        // Quitting detaches the host's receive hook: hellos reach its game, and nobody answers.
        host.Send("quit");
        host.Send("diag");
        Play.Until(() => host.Saw("IsAuthority"));
        Game.Start(GameMode.Client, port);
        // The first hello is sent on joining; each of the six own-car spawns below may send
        // another while no answer has come, but no more than six in total.
        Play.Until(() => host.Saw("got reliable data from player 2"));
        for (int i = 0; i < 6; i++) Game.Spawn<VehicleBase>();
        Play.Until(() => host.Count("got reliable data from player 2") == 6);
        // Waits so that a seventh hello, if one were sent, would arrive before the final count.
        Thread.Sleep(300);
        Play.Until(() => true);
        Assert.Equal(6, host.Count("got reliable data from player 2"));
        // With no answer, this client never gains authority and never learns which channels the
        // host has.
        Assert.False(HillNet.IsAuthority);
        Assert.False(HillNet.HostHas("chat"));
    }

    [Fact]
    public void AfterQuit_NothingIsSent_AndReceivedDataGoesToTheGame()
    {
        using var player = Play.HostWithPlayer();
        // After quitting, the child's "say" sends nothing, and the host's "late" message goes to
        // the child's game handler instead of its chat handler.
        player.Send("quit");
        player.Send("say unsent");
        player.Send("diag");
        Play.Until(() => player.Saw("Items:"));
        HillNet.SendTo(new PlayerRef { Raw = 2 }, "chat", new Chat { Text = "late" });
        Play.Until(() => player.Saw("[Game] got reliable data from player 1"));
        Assert.False(player.Saw("late"));
        Assert.Empty(got);
        Assert.False(player.Process.HasExited);
    }
}
