using HarmonyLib;
using Il2CppFusion;
using Il2CppInterop.Runtime.InteropTypes;

namespace PelriDex;

/// <summary>
/// Runs callbacks with the instance's native pointer after the game's lifecycle methods.
/// One Harmony postfix per target method, any number of callbacks on it.
/// </summary>
internal static class Lifecycle
{
    private static readonly Dictionary<System.Reflection.MethodBase, Action<nint>> callbacks = new();

    internal static void After(Type type, string method, Action<nint> callback)
        => Hook(Patches.Method(type, method), callback);

    /// <summary>Fusion's Despawned(NetworkRunner runner, bool hasState) of that type.</summary>
    internal static void Despawned(Type type, Action<nint> callback)
        => Hook(Patches.Method(type, "Despawned", new[] { typeof(NetworkRunner), typeof(bool) }), callback);

    private static void Hook(System.Reflection.MethodBase target, Action<nint> callback)
    {
        bool patched = callbacks.TryGetValue(target, out var existing);
        callbacks[target] = existing + callback;
        if (!patched) Patches.Apply(target, null, new HarmonyMethod(typeof(Lifecycle), nameof(Postfix)));
    }

    private static void Postfix(Il2CppObjectBase __instance, System.Reflection.MethodBase __originalMethod)
    {
        if (Core.Quitting || !callbacks.TryGetValue(__originalMethod, out var handlers)) return;
        foreach (Action<nint> h in handlers.GetInvocationList())
        {
            try { h(__instance.Pointer); }
            catch (Exception e) { Core.Log.Error(e.ToString()); }
        }
    }
}
