// Stand-in for the game's frames, its own actions and its Fusion session, for whoever plays the game
// (the example, a test): solo, or host and join between processes over TCP on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Il2Cpp;
using Il2CppFusion;
using Il2CppFusion.Sockets;
using Il2CppInterop.Runtime.InteropTypes;

namespace StandIn
{
    /// <summary>The game's side of an object: what every wrapper of its pointer reads.</summary>
    public class Thing
    {
        public bool Destroyed, InputAuthority;
    }

    public static class Game
    {
        private static MapNetworkManager? map;

        /// <summary>What the game's own handlers and listeners report.</summary>
        public static event Action<string>? Said;

        internal static void Say(string what) => Said?.Invoke(what);

        public static Session? Session { get; private set; }

        public static int LocalPlayer => Session?.Local ?? Session.Host;

        /// <summary>Ends the current session and starts one: solo, host on the port, or join the host on it.</summary>
        public static void Start(GameMode mode, int port = 0)
        {
            Leave();
            Session = new Session(mode, port);
            OverlandNetworkRunner.Instance ??= New<OverlandNetworkRunner>(new Thing());
        }

        public static void Leave()
        {
            Session?.Close();
            Session = null;
        }

        /// <summary>One frame: what the session received is handed on, on this thread.</summary>
        public static void Frame()
        {
            UnityEngine.Time.frameCount++;
            Session?.Pump();
        }

        public static T Spawn<T>(bool mine = true) where T : UnityEngine.Object
        {
            var o = New<T>(new Thing { InputAuthority = mine });
            if (o is NetworkBehaviour b) b.Spawned();
            else (o as AnimalAI_Simple)?.Awake();
            return o;
        }

        public static void Despawn(NetworkBehaviour b) => b.Despawned(Session!.Runner, false);

        public static void Destroy(UnityEngine.Object o)
        {
            o.GetType().GetMethod("OnDestroy")?.Invoke(o, null);
            o.State.Destroyed = true;
        }

        public static void Teleport(int player) => OverlandSessionPlayers.PlayerTeleported?.Invoke(new PlayerRef { Raw = player });

        public static void Jack(int player)
            => (map ??= New<MapNetworkManager>(new Thing())).RPC_PortableJackTeleport(new PlayerRef { Raw = player }, default, default);

        private static T New<T>(Thing state) => (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.Alloc(state))!;
    }

    /// <summary>The runner's native object. The host is player 1; joiners take the next numbers.</summary>
    public sealed class Session : Thing
    {
        internal const int Host = 1;
        internal readonly GameMode Mode;
        internal readonly int Local = Host;
        private readonly TcpListener? listener;
        /// <summary>On the host, one per joined player; on a player, the host.</summary>
        private readonly ConcurrentDictionary<int, BinaryWriter> links = new();
        private readonly ConcurrentQueue<Action> inbox = new();
        private int lastId = Host;

        internal Session(GameMode mode, int port)
        {
            Mode = mode;
            Runner = new NetworkRunner(Il2CppObjectBase.Alloc(this));
            if (mode == GameMode.Host)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                new Thread(Accept) { IsBackground = true }.Start();
            }
            else if (mode == GameMode.Client)
            {
                var stream = new TcpClient(IPAddress.Loopback.ToString(), port).GetStream();
                Local = new BinaryReader(stream).ReadInt32();
                Listen(Host, stream);
            }
        }

        public NetworkRunner Runner { get; }

        internal IEnumerable<int> Players => links.Keys.Append(Local);

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var stream = listener!.AcceptTcpClient().GetStream();
                    int id = Interlocked.Increment(ref lastId);
                    new BinaryWriter(stream).Write(id);
                    Listen(id, stream);
                }
            }
            catch (SocketException) { } // the session closed
        }

        private void Listen(int id, NetworkStream stream)
        {
            links[id] = new BinaryWriter(new BufferedStream(stream));
            new Thread(() =>
            {
                var reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        var key = ReliableKey.FromInts(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
                        var data = reader.ReadBytes(reader.ReadInt32());
                        inbox.Enqueue(() => Deliver(id, key, data));
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { } // the connection closed
                links.TryRemove(id, out _);
                // In the next frame the host calls OnPlayerLeft; a player's session ends with its host's.
                inbox.Enqueue(() =>
                {
                    if (Mode == GameMode.Host) OverlandNetworkRunner.Instance!.Fusion_INetworkRunnerCallbacks_OnPlayerLeft(Runner, new PlayerRef { Raw = id });
                    else Destroyed = true;
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>Reliable data travels with its key; the receiver knows the sender by its connection.</summary>
        internal void Send(int to, ReliableKey key, byte[] data)
        {
            if (to == Local) inbox.Enqueue(() => Deliver(Local, key, data));
            else if (links.TryGetValue(to, out var w))
            {
                try
                {
                    lock (w)
                    {
                        foreach (var k in new[] { key.K0, key.K1, key.K2, key.K3, data.Length }) w.Write(k);
                        w.Write(data);
                        w.Flush();
                    }
                }
                catch (Exception e) when (e is IOException or ObjectDisposedException) { } // its reader sees it close
            }
        }

        private void Deliver(int from, ReliableKey key, byte[] data)
            => OverlandNetworkRunner.Instance!.OnReliableDataReceived(Runner, new PlayerRef { Raw = from }, key, data);

        internal void Pump()
        {
            while (inbox.TryDequeue(out var received)) received();
        }

        internal void Close()
        {
            Destroyed = true;
            listener?.Stop();
            foreach (var w in links.Values) w.Dispose();
        }
    }
}
