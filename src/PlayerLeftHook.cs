#pragma warning disable IDISP025 // Hooks are never detached: a session can end at any time.
using Il2CppFusion;
using Il2CppInterop.Runtime;

namespace PelriDex;

/// <summary>
/// Postfix on OverlandNetworkRunner's INetworkRunnerCallbacks.OnPlayerLeft.
/// Fusion fires it when a joined player leaves; it drives the host's mod-peer cleanup.
/// </summary>
internal static class PlayerLeftHook
{
    private static bool installed;

    internal static void Install()
    {
        if (installed) return;
        // Set before patching, so a second call never patches twice, even if the first patch
        // throws.
        installed = true;
        Patches.Apply(
            Patches.Method(typeof(Il2Cpp.OverlandNetworkRunner), "Fusion_INetworkRunnerCallbacks_OnPlayerLeft"),
            typeof(PlayerLeftHook));
    }

    private static void Postfix(PlayerRef player)
    {
        // Exceptions are logged here rather than passed back into the game's callback.
        try { HillNet.OnPlayerLeft(player.PlayerId); }
        catch (Exception e) { Core.Log.Error(e.ToString()); }
    }
}
