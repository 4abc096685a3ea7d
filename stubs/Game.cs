// Stand-in for the game's generated assemblies (UnityEngine, Il2CppSystem, Fusion and the game's own
// classes): a plain stand-in that lets the library run, driven by StandIn.Game.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppFusion;
using Il2CppFusion.Sockets;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;
using MelonLoader.NativeUtils;
using StandIn;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        public Object(nint pointer) : base(pointer) { }

        internal Thing State => (Thing)Native;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object? a, Object? b)
            => Alive(a) ? Alive(b) && a!.Pointer == b!.Pointer : !Alive(b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        private static bool Alive(Object? o) => o is not null && !o.State.Destroyed;

        public override bool Equals(object? obj) => obj is Object o && this == o;

        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public static class Time
    {
        /// <summary>Advanced once a frame by <see cref="Game.Frame"/>.</summary>
        public static int frameCount { get; internal set; }
    }

    public struct Vector3 { }

    public struct Quaternion { }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object(nint pointer) : base(pointer) { }
    }

    /// <summary>Its native object is the managed delegate that it calls.</summary>
    public class Delegate : Object
    {
        public Delegate(nint pointer) : base(pointer) { }

        public static Delegate Combine(Delegate a, Delegate b)
            => new(Alloc(System.Delegate.Combine((System.Delegate)a.Native, (System.Delegate)b.Native)!));
    }

    public class Action<T> : Delegate
    {
        public Action(nint pointer) : base(pointer) { }

        public void Invoke(T obj) => ((System.Action<T>)Native)(obj);
    }

    /// <summary>Boxed: an Il2CppObject header, then _pointer, then _length.</summary>
    public class ReadOnlySpan<T> : Object
    {
        public ReadOnlySpan(nint pointer) : base(pointer) { }

        static ReadOnlySpan() => Il2CppClassPointerStore<ReadOnlySpan<T>>.NativeClassPtr = IL2CPP.DefineClass("_pointer", "_length");

        internal unsafe byte[] ToArray() => new System.ReadOnlySpan<byte>(
            (void*)Marshal.ReadIntPtr(Pointer, sizeof(Il2CppObject)), Marshal.ReadInt32(Pointer, sizeof(Il2CppObject) + IntPtr.Size)).ToArray();
    }
}

namespace Il2CppFusion
{
    public enum GameMode { Single, Host, Client }

    public struct PlayerRef
    {
        public int Raw;
        public int PlayerId => Raw;
    }

    public class NetworkObject : UnityEngine.Object
    {
        public NetworkObject(nint pointer) : base(pointer) { }

        public bool HasInputAuthority => State.InputAuthority;
    }

    public class NetworkBehaviour : UnityEngine.Object
    {
        public NetworkBehaviour(nint pointer) : base(pointer) { }

        /// <summary>
        /// This stub wraps the behaviour's own pointer, so HasInputAuthority reads the behaviour's
        /// state; in Fusion, Object is the separate NetworkObject component on the same GameObject.
        /// </summary>
        public NetworkObject Object => new(Pointer);

        public virtual void Spawned() { }

        public virtual void Despawned(NetworkRunner runner, bool hasState) { }
    }

    /// <summary>Its native object is the session.</summary>
    public class NetworkRunner : UnityEngine.Object
    {
        public NetworkRunner(nint pointer) : base(pointer) { }

        private Session Session => (Session)Native;
        public bool IsRunning => !Session.Destroyed;
        public GameMode GameMode => Session.Mode;
        /// <summary>
        /// Only Host counts as server in this stub, so a single-player runner gives false, unlike
        /// Fusion, where a runner in Single mode also reports IsServer as true.
        /// </summary>
        public bool IsServer => Session.Mode == GameMode.Host;
        public IEnumerable<PlayerRef> ActivePlayers => Session.Players.Select(p => new PlayerRef { Raw = p });
        public bool IsPlayerValid(PlayerRef player) => Session.Players.Contains(player.Raw);

        public void SendReliableDataToServer(ReliableKey key, Il2CppSystem.ReadOnlySpan<byte> data)
            => Session.Send(Session.Host, key, data.ToArray());

        public void SendReliableDataToPlayer(PlayerRef player, ReliableKey key, Il2CppSystem.ReadOnlySpan<byte> data)
            => Session.Send(player.Raw, key, data.ToArray());
    }
}

namespace Il2CppFusion.Sockets
{
    public struct ReliableKey
    {
        internal int K0, K1, K2, K3;

        public static ReliableKey FromInts(int key0 = 0, int key1 = 0, int key2 = 0, int key3 = 0)
            => new() { K0 = key0, K1 = key1, K2 = key2, K3 = key3 };
    }
}

namespace Il2CppVehiclePhysics
{
    public class VehicleBase : NetworkBehaviour
    {
        public VehicleBase(nint pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Spawned() { }
    }
}

namespace Il2Cpp
{
    public class VehicleWinchSystem : NetworkBehaviour
    {
        public VehicleWinchSystem(nint pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Spawned() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Despawned(NetworkRunner runner, bool hasState) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public class AnimalAI_Simple : UnityEngine.Object
    {
        public AnimalAI_Simple(nint pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Awake() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroy() { }
    }

    public static class OverlandSessionPlayers
    {
        /// <summary>The game keeps a listener of its own on it.</summary>
        public static Il2CppSystem.Action<PlayerRef>? PlayerTeleported { get; set; } = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<PlayerRef>>(
            new System.Action<PlayerRef>(p => Game.Say($"player {p.PlayerId} teleported")));
    }

    public class MapNetworkManager : NetworkBehaviour
    {
        public MapNetworkManager(nint pointer) : base(pointer) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_PortableJackTeleport(PlayerRef playerRef, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation) { }
    }

    public unsafe class OverlandNetworkRunner : UnityEngine.Object
    {
        public OverlandNetworkRunner(nint pointer) : base(pointer) { }

        public static OverlandNetworkRunner? Instance { get; internal set; }

        public NetworkRunner? NetworkRunner => Game.Session?.Runner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Fusion_INetworkRunnerCallbacks_OnPlayerLeft(NetworkRunner runner, PlayerRef player) { }

        [StructLayout(LayoutKind.Sequential)]
        private struct Span
        {
            public nint Pointer;
            public int Length;
        }

        /// <summary>The address of the method's MethodInfo, whose first word is its native function.</summary>
        private static readonly nint NativeMethodInfoPtr_OnReliableDataReceived = MethodInfo(
            (nint)(delegate* unmanaged[Cdecl]<nint, nint, int, ReliableKey, Span, nint, void>)&OnReliableDataReceivedNative);

        private static nint MethodInfo(nint function)
        {
            nint info = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(info, function);
            return info;
        }

        /// <summary>Calls the native method through the table of attached hooks.</summary>
        public void OnReliableDataReceived(NetworkRunner runner, PlayerRef player, ReliableKey key, byte[] data)
        {
            var native = (delegate* unmanaged[Cdecl]<nint, nint, int, ReliableKey, Span, nint, void>)
                NativeHooks.Resolve(Marshal.ReadIntPtr(NativeMethodInfoPtr_OnReliableDataReceived));
            fixed (byte* bytes = data)
                native(Pointer, runner.Pointer, player.Raw, key, new Span { Pointer = (nint)bytes, Length = data.Length }, NativeMethodInfoPtr_OnReliableDataReceived);
        }

        /// <summary>The game's own handler.</summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void OnReliableDataReceivedNative(nint self, nint runner, int player, ReliableKey key, Span data, nint method)
            => Game.Say($"got reliable data from player {player}: {data.Length} bytes");
    }
}
