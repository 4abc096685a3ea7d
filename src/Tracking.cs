using Il2CppFusion;
using Il2CppInterop.Runtime;
using Il2CppVehiclePhysics;

namespace PelriDex;

public static class Tracking
{
    /// <summary>Cars, registered when they are spawned.</summary>
    public static readonly Tracked<VehicleBase> Cars = new(p => new VehicleBase(p), t =>
    {
        // Cars have no removal hook; dead ones leave only through pruning in Tracked.
        Lifecycle.After(typeof(VehicleBase), "Spawned", t.Add);
    });

    /// <summary>Winch systems, registered when spawned and removed when despawned or destroyed.</summary>
    public static readonly Tracked<Il2Cpp.VehicleWinchSystem> Winches = new(p => new Il2Cpp.VehicleWinchSystem(p), t =>
    {
        Lifecycle.After(typeof(Il2Cpp.VehicleWinchSystem), "Spawned", t.Add);
        Lifecycle.Despawned(typeof(Il2Cpp.VehicleWinchSystem), t.Remove);
        Lifecycle.After(typeof(Il2Cpp.VehicleWinchSystem), "OnDestroy", t.Remove);
    });

    /// <summary>Animals, registered on Awake and removed on destroy.</summary>
    public static readonly Tracked<Il2Cpp.AnimalAI_Simple> Animals = new(p => new Il2Cpp.AnimalAI_Simple(p), t =>
    {
        // Registering on Awake makes an animal known as soon as it exists.
        Lifecycle.After(typeof(Il2Cpp.AnimalAI_Simple), "Awake", t.Add);
        Lifecycle.After(typeof(Il2Cpp.AnimalAI_Simple), "OnDestroy", t.Remove);
    });

    /// <summary>Raised with the player id when a player is teleported.</summary>
    /// <remarks>Subscribing installs the teleport hooks.</remarks>
    public static event Action<int>? PlayerMoved
    {
        add
        {
            // Install returns early after the first time; unsubscribing never removes the hooks.
            Teleports.Install();
            playerMoved += value;
        }
        remove => playerMoved -= value;
    }

    private static Action<int>? playerMoved;

    internal static void RaisePlayerMoved(int playerId)
    {
        if (playerMoved == null || Core.Quitting) return;
        foreach (Action<int> h in playerMoved.GetInvocationList())
        {
            try { h(playerId); }
            catch (Exception e) { Core.Log.Error(e.ToString()); }
        }
    }
}

/// <summary>
/// Hooks the game's teleport event and its portable jack teleport RPC, and reports each
/// moved player at most once per frame.
/// </summary>
internal static class Teleports
{
    private static bool installed;

    internal static void Install()
    {
        if (installed) return;
        installed = true;

        // The game's own teleport event.
        Il2CppSystem.Action<PlayerRef> onTeleported = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<PlayerRef>>(
            new Action<PlayerRef>(p => Moved(p.PlayerId)));
        var existing = Il2Cpp.OverlandSessionPlayers.PlayerTeleported;
        // Combining with the existing delegate keeps the game's own listeners; plain assignment
        // would drop them.
        Il2Cpp.OverlandSessionPlayers.PlayerTeleported = existing == null
            ? onTeleported
            : Il2CppSystem.Delegate.Combine(existing, onTeleported).Cast<Il2CppSystem.Action<PlayerRef>>();

        // Portable jack teleports.
        Patches.Apply(
            Patches.Method(typeof(Il2Cpp.MapNetworkManager), "RPC_PortableJackTeleport",
                new[] { typeof(PlayerRef), typeof(UnityEngine.Vector3), typeof(UnityEngine.Quaternion) }),
            typeof(JackPatch));

        Core.Log.Msg("Hooked teleports");
    }

    /// <summary>
    /// One entry per player ever teleported; entries are never removed.
    /// </summary>
    private static readonly Dictionary<int, int> lastFrame = new();

    private static void Moved(int playerId)
    {
        // Both paths can announce the same teleport: one announcement per player per frame.
        if (Core.Quitting) return;
        int frame = UnityEngine.Time.frameCount;
        if (lastFrame.TryGetValue(playerId, out int last) && last == frame) return;
        lastFrame[playerId] = frame;
        Tracking.RaisePlayerMoved(playerId);
    }

    private static class JackPatch
    {
        /// <summary>
        /// Harmony passes the target's argument by name, so this parameter must be called
        /// playerRef.
        /// </summary>
        private static void Postfix(PlayerRef playerRef)
        {
            try { Moved(playerRef.PlayerId); }
            catch (Exception e) { Core.Log.Error(e.ToString()); }
        }
    }
}
