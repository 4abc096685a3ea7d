using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Il2CppFusion;
using Il2CppFusion.Sockets;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;

namespace PelriDex;

/// <summary>
/// Reliable two-way channel between the host and every player running these mods.
/// Messages travel over Fusion's reliable-data transport, tagged with a magic key so they
/// can be told apart from the game's own traffic and intercepted by NetReceiveHook.
/// </summary>
public static partial class HillNet
{
    // Magic number; first part of the reliable key so no other reliable data matches.
    internal const int Magic = 0x4F544843;
    /// <summary>
    /// Second int of the reliable key. A receiver drops messages whose version differs from its
    /// own, so both sides must change it together.
    /// </summary>
    private const int ProtocolVersion = 1;

    /// <summary>
    /// Everything on the wire is one JSON envelope: "hello" and "welcome" fill Channels, "msg"
    /// fills C and J.
    /// </summary>
    private class Envelope
    {
        public string? T { get; set; }          // hello | welcome | msg
        public string? C { get; set; }          // channel
        public string? J { get; set; }          // JSON payload for "msg"
        public List<string>? Channels { get; set; }
    }

    private class Channel
    {
        public Action<NetworkRunner, PlayerRef, string> Handler = null!;
    }

    private class Peer
    {
        public PlayerRef Ref;
        public HashSet<string> Channels = new();
    }

    /// <summary>
    /// Channels registered on this machine; their names are what hello and welcome announce.
    /// </summary>
    private static readonly Dictionary<string, Channel> channels = new();
    /// <summary>
    /// Host side only: keyed by PlayerId, filled by hello messages, emptied on every session
    /// change.
    /// </summary>
    private static readonly Dictionary<int, Peer> peers = new();
    /// <summary>
    /// Player side: stays null until the host's welcome arrives, and a non-null value stops further
    /// hellos.
    /// </summary>
    private static HashSet<string>? hostChannels;
    /// <summary>
    /// Native pointer of the runner last seen by CheckSession; IntPtr.Zero stands for no session.
    /// </summary>
    private static nint lastRunner;
    private static int hellosSent;
    private static int lastTickFrame = -1;

    // ------------------------------------------------------------------
    // Session tracking (driven by Tick)
    // ------------------------------------------------------------------

    /// <summary>Announce ourselves at most this many times, until the host answers or we give up.</summary>
    private const int MaxHellos = 6;

    /// <summary>The game's live network runner.</summary>
    /// <remarks>Taken from OverlandNetworkRunner.Instance and resolved once per frame: many
    /// patched methods consult the runner, so the lookup is cached for the rest of the frame.</remarks>
    public static NetworkRunner? Runner
    {
        get
        {
            int frame = UnityEngine.Time.frameCount;
            // frameCount changes once per frame, so every later call in the same frame reuses the
            // first lookup.
            if (frame != runnerFrame) { runnerFrame = frame; runnerThisFrame = FindRunner(); }
            return runnerThisFrame;
        }
    }

    private static int runnerFrame = -1;
    private static NetworkRunner? runnerThisFrame;

    private static NetworkRunner? FindRunner()
    {
        try
        {
            var overland = Il2Cpp.OverlandNetworkRunner.Instance;
            var runner = overland != null ? overland.NetworkRunner : null;
            // A single-player runner counts as no runner, so nothing is sent and IsAuthority
            // reports true.
            return runner != null && runner.IsRunning && runner.GameMode != GameMode.Single ? runner : null;
        }
        catch { return null; }
    }

    /// <summary>True once the hello re-announce triggers are installed.</summary>
    private static bool helloTriggers;

    /// <summary>True when this machine is the session authority (host, or the single player).</summary>
    public static bool IsAuthority
    {
        get
        {
            var runner = Runner;
            // With no runner this machine is treated as the authority.
            return runner == null || runner.IsServer;
        }
    }

    /// <summary>Fired when a new session (or loss of one) resets the channel handshake state.</summary>
    public static event Action? SessionReset;

    /// <summary>The host announced support for this channel.</summary>
    public static bool HostHas(string channel) => hostChannels != null && hostChannels.Contains(channel);

    /// <summary>This remote player announced support for this channel to the host.</summary>
    public static bool PlayerHas(int playerId, string channel)
        => peers.TryGetValue(playerId, out var peer) && peer.Channels.Contains(channel);

    /// <summary>Host side: a player left the session.</summary>
    public static event Action<int>? PlayerLeft;

    private static void RemovePeer(int id)
    {
        // Handlers fire only for ids that had sent a hello, and only once per id until it says
        // hello again.
        if (!peers.Remove(id)) return;
        // Each handler runs separately, so one that throws doesn't stop the rest.
        foreach (Action<int> h in PlayerLeft?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { h(id); } catch (Exception e) { Core.Log.Error(e.ToString()); }
        }
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    /// <summary>Host side: a remote player announced support for one of our channels.</summary>
    public static event Action<PlayerRef>? PlayerReady;

    /// <summary>Player side: our host announced it also runs PelriDex.</summary>
    public static event Action? HostReady;

    /// <summary>Register a channel. T is the payload type (a class with public properties).</summary>
    public static void Register<T>(string channel, Action<NetworkRunner, PlayerRef, T> handler)
        where T : class
    {
        // Both installs return early after the first call, so every Register after the first only
        // adds the channel.
        NetReceiveHook.Install();
        InstallHelloTriggers();

        // Deserialize before handing over so a bad payload is caught once.
        channels[channel] = new Channel
        {
            Handler = (runner, from, json) =>
            {
                T? msg;
                try { msg = JsonSerializer.Deserialize<T>(json); }
                catch (Exception e) { Core.Log.Warning($"Bad {channel} message: {e.Message}"); return; }
                // A payload that deserializes to null is dropped without logging.
                if (msg != null) handler(runner, from, msg);
            },
        };
    }

    /// <summary>
    /// Called once per frame: picks up session changes. Further calls within the same
    /// frame do nothing.
    /// </summary>
    public static void Tick()
    {
        if (Core.Quitting) return;
        var frame = UnityEngine.Time.frameCount;
        // Tick may be called from several mods each frame; only the first call does any work.
        if (frame == lastTickFrame) return;
        lastTickFrame = frame;
        CheckSession(Runner);
    }

    /// <summary>Resets per-session state when the runner changes and announces us.</summary>
    private static void CheckSession(NetworkRunner? runner)
    {
        // Any runner change, including to or from no session, clears peer and host state and
        // restarts the hello count before SessionReset handlers run.
        nint ptr = runner != null ? runner.Pointer : IntPtr.Zero;
        if (ptr == lastRunner) return;
        lastRunner = ptr;
        peers.Clear();
        hostChannels = null;
        hellosSent = 0;
        foreach (Action h in SessionReset?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { h(); } catch (Exception e) { Core.Log.Error(e.ToString()); }
        }
        SayHello(runner);
    }

    private static void SayHello(NetworkRunner? runner)
    {
        // Only players announce. Hellos stop once the host has welcomed us, when no channel is
        // registered, or after MaxHellos attempts.
        if (runner == null || runner.IsServer || hostChannels != null
            || channels.Count == 0 || hellosSent >= MaxHellos)
            return;
        Send(runner, null, new Envelope { T = "hello", Channels = channels.Keys.ToList() });
        // With MaxHellos at 6 the notice is logged once, on the third hello.
        if (++hellosSent == MaxHellos / 2)
            Core.Log.Msg("Host doesn't seem to have Over the Hill mods; host-side features are off until it answers.");
    }

    /// <summary>
    /// Re-announce whenever a vehicle this machine has input authority over spawns.
    /// </summary>
    private static void InstallHelloTriggers()
    {
        if (helloTriggers) return;
        helloTriggers = true;
        // Hellos are otherwise sent only on a session change. Re-announcing on each spawn of our
        // own vehicle reaches a host that was not ready at first, up to MaxHellos in all.
        Tracking.Cars.Added += car =>
        {
            if (car.Object != null && car.Object.HasInputAuthority) SayHello(Runner);
        };
        PlayerLeftHook.Install();
    }

    /// <summary>A player left the session: forget that player.</summary>
    internal static void OnPlayerLeft(int playerId)
    {
        if (Core.Quitting) return;
        RemovePeer(playerId);
    }

    /// <summary>Send to the server. Players only.</summary>
    public static void SendToHost(string channel, object msg)
    {
        var runner = Runner;
        if (runner != null) Send(runner, null, Wrap(channel, msg));
    }

    /// <summary>Send to one player. Host only.</summary>
    public static void SendTo(PlayerRef to, string channel, object msg)
    {
        var runner = Runner;
        if (runner != null) Send(runner, to, Wrap(channel, msg));
    }

    /// <summary>Send to every player that announced the channel. Host only.</summary>
    public static void Broadcast(string channel, object msg, int exceptPlayerId = int.MinValue)
    {
        var runner = Runner;
        // Only the host keeps peers, so on a player this returns at once.
        if (runner == null || !runner.IsServer || peers.Count == 0) return;
        Envelope? env = null;
        foreach (var (id, peer) in peers)
        {
            if (id == exceptPlayerId) continue;
            if (!peer.Channels.Contains(channel)) continue;
            // Peers that Fusion no longer reports as valid are skipped until PlayerLeft removes
            // them.
            if (!runner.IsPlayerValid(peer.Ref)) continue;
            // Wrapped once, on first use, and reused for every recipient.
            env ??= Wrap(channel, msg);
            Send(runner, peer.Ref, env);
        }
    }

    private static Envelope Wrap(string channel, object msg) => new()
    {
        T = "msg",
        C = channel,
        J = JsonSerializer.Serialize(msg, msg.GetType()),
    };

    private static void Send(NetworkRunner r, PlayerRef? to, Envelope env)
    {
        // Nothing is sent once quitting has started.
        if (Core.Quitting) return;
        var json = JsonSerializer.Serialize(env);
        // Disposing at the end of the method keeps the byte array reachable until the send call
        // has returned.
        using var data = new SpanBuffer(Encoding.UTF8.GetBytes(json));
        // The receiver reads only the first two ints: magic and version.
        var key = ReliableKey.FromInts(Magic, ProtocolVersion, 0, 0);
        // A null target means the message goes to the server.
        if (to != null) r.SendReliableDataToPlayer(to.Value, key, data.Span);
        else r.SendReliableDataToServer(key, data.Span);
    }

    // ------------------------------------------------------------------
    // Receive side (called from NetReceiveHook for every message carrying our magic)
    // ------------------------------------------------------------------

    internal static void OnReceive(NetworkRunner runner, PlayerRef from, int version, byte[] data)
    {
        if (Core.Quitting) return;
        if (version != ProtocolVersion)
        {
            Core.Log.Warning($"Ignoring mod message from player {from.PlayerId}: different PelriDex version");
            return;
        }

        // A message can arrive before Tick has seen a new runner. Resetting here first keeps a
        // later reset from wiping the hello or welcome recorded below.
        CheckSession(runner);

        Envelope? env;
        try { env = JsonSerializer.Deserialize<Envelope>(Encoding.UTF8.GetString(data)); }
        catch (Exception e) { Core.Log.Warning("Bad mod message: " + e.Message); return; }
        if (env == null) return;

        switch (env.T)
        {
            // Hello is handled only on the host and welcome only on a player; any other type or
            // side falls through the switch. A repeated hello replaces that peer's channel set.
            case "hello" when runner.IsServer:
                peers[from.PlayerId] = new Peer
                {
                    Ref = from,
                    Channels = new HashSet<string>(env.Channels ?? new List<string>()),
                };
                Core.Log.Msg($"Player {from.PlayerId} has: {string.Join(", ", peers[from.PlayerId].Channels)}");
                // Every hello gets a welcome, so a player that announces again receives the list
                // again.
                Send(runner, from, new Envelope { T = "welcome", Channels = channels.Keys.ToList() });
                foreach (Action<PlayerRef> h in PlayerReady?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try { h(from); } catch (Exception e) { Core.Log.Error(e.ToString()); }
                }
                break;

            case "welcome" when !runner.IsServer:
                hostChannels = new HashSet<string>(env.Channels ?? new List<string>());
                Core.Log.Msg("Host has: " + string.Join(", ", hostChannels));
                foreach (Action h in HostReady?.GetInvocationList() ?? Array.Empty<Delegate>())
                {
                    try { h(); } catch (Exception e) { Core.Log.Error(e.ToString()); }
                }
                break;

            case "msg":
                // Messages for channels not registered here are dropped silently.
                if (env.C != null && env.J != null && channels.TryGetValue(env.C, out var ch))
                    ch.Handler(runner, from, env.J);
                break;
        }
    }

#pragma warning disable IDISP023
    /// <summary>An outgoing payload exposed as a ReadOnlySpan&lt;byte&gt; for Fusion's reliable send.</summary>
    private sealed partial class SpanBuffer : IDisposable
    {
        private static nint spanClass;
        private static int pointerOffset = -1, lengthOffset = -1;
        private readonly Il2CppStructArray<byte> array;

        public Il2CppSystem.ReadOnlySpan<byte> Span { get; }

        public SpanBuffer(byte[] bytes)
        {
            if (pointerOffset < 0) ResolveLayout();
            array = new Il2CppStructArray<byte>(bytes);
            nint span = IL2CPP.il2cpp_object_new(spanClass);
            // The elements start past IL2CPP's array header: an Il2CppObject, the bounds pointer and
            // max_length.
            Marshal.WriteIntPtr(span, pointerOffset, array.Pointer + Marshal.SizeOf<Il2CppObject>() + 2 * IntPtr.Size);
            Marshal.WriteInt32(span, lengthOffset, bytes.Length);
            Span = new Il2CppSystem.ReadOnlySpan<byte>(span);
        }

        /// <summary>Offsets of the pointer and length fields inside ReadOnlySpan&lt;byte&gt;,
        /// discovered at runtime from its IL2CPP class rather than assumed.</summary>
        private static void ResolveLayout()
        {
            spanClass = Il2CppClassPointerStore<Il2CppSystem.ReadOnlySpan<byte>>.NativeClassPtr;
            // Without the class the span layout can't be read, so this fails rather than guessing
            // offsets.
            if (spanClass == IntPtr.Zero)
                throw new Exception("Couldn't resolve ReadOnlySpan<byte> class");
            (pointerOffset, lengthOffset) = NetReceiveHook.SpanLayout(spanClass);
        }

        /// <summary>
        /// The span refers to the array's memory; KeepAlive keeps the array from being collected
        /// until this point.
        /// </summary>
        public void Dispose() { GC.KeepAlive(array); }
    }
#pragma warning restore IDISP023
}

/// <summary>
/// Native hook on OverlandNetworkRunner.OnReliableDataReceived. Reliable data carrying our
/// magic is copied out of its span and dispatched to HillNet; everything else is forwarded
/// to the game untouched.
/// </summary>
internal static partial class NetReceiveHook
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void d_OnReliableDataReceived(
        nint self, nint runner, int player, NativeKey key, NativeSpan data, nint method);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeKey
    {
        // The four ints of a ReliableKey as laid out in memory.
        public int K0, K1, K2, K3;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSpan
    {
        public nint W0; // memory word 0
        public long W1; // memory word 1
    }

    private static d_OnReliableDataReceived? original;
    /// <summary>
    /// Which of the two words of the span holds the data pointer; set by Install from the runtime
    /// layout.
    /// </summary>
    private static bool pointerFirst = true;

    internal static void Install()
    {
        if (original != null) return;
        var (pointerOffset, lengthOffset) = SpanLayout(Il2CppClassPointerStore<Il2CppSystem.ReadOnlySpan<byte>>.NativeClassPtr);
        // The NativeSpan words are read in this order: the lower field offset is word 0.
        pointerFirst = pointerOffset < lengthOffset;
        original = Patches.Native<d_OnReliableDataReceived>(
            Patches.NativePointer(Patches.Method(typeof(Il2Cpp.OverlandNetworkRunner), "OnReliableDataReceived")),
            OnReliableDataReceived);
        Core.Log.Msg("Hooked network receive (span pointer " + (pointerFirst ? "first" : "second") + ")");
    }

    /// <summary>
    /// Offsets of ReadOnlySpan&lt;byte&gt;'s instance fields as its IL2CPP class reports them:
    /// _length is the length, the other one the pointer.
    /// </summary>
    internal static (int pointerOffset, int lengthOffset) SpanLayout(nint spanClass)
    {
        int pointerOffset = -1, lengthOffset = -1;
        nint iter = IntPtr.Zero, field;
        while ((field = IL2CPP.il2cpp_class_get_fields(spanClass, ref iter)) != IntPtr.Zero)
        {
            int offset = (int)IL2CPP.il2cpp_field_get_offset(field);
            if (Marshal.PtrToStringAnsi(IL2CPP.il2cpp_field_get_name(field)) == "_length") lengthOffset = offset;
            else pointerOffset = offset;
        }
        if (pointerOffset < 0 || lengthOffset < 0)
            throw new Exception("Couldn't find ReadOnlySpan<byte>'s pointer and length fields");
        return (pointerOffset, lengthOffset);
    }

    private static void OnReliableDataReceived(
        nint self, nint runner, int player, NativeKey key, NativeSpan data, nint method)
    {
        try
        {
            // Only the magic is checked here. The version in K1 is checked by HillNet.OnReceive.
            if (key.K0 == HillNet.Magic)
            {
                nint ptr = pointerFirst ? data.W0 : (nint)data.W1;
                int length = (int)(pointerFirst ? data.W1 : data.W0);
                var payload = new byte[length];
                // A zero length gives an empty array and never reads from the pointer.
                if (length > 0) Marshal.Copy(ptr, payload, 0, length);
                HillNet.OnReceive(new NetworkRunner(runner), new PlayerRef { Raw = player }, key.K1, payload);
                // Returning here keeps our messages away from the game's own handler.
                return;
            }
        }
        catch (Exception e)
        {
            Core.Log.Error(e.ToString());
            // Never forward our own marked data to the game.
            if (key.K0 == HillNet.Magic) return;
        }
        // Not ours: let the game handle it.
        original!(self, runner, player, key, data, method);
    }
}
