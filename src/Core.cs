using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using MelonLoader;
using MelonLoader.NativeUtils;

namespace PelriDex;

/// <summary>
/// Shared infrastructure for the OTH mods.
/// Initialized by a module initializer when this assembly is loaded.
/// </summary>
public static class Core
{
    internal static readonly MelonLoader.MelonLogger.Instance Log = new("PelriDex");

    /// <summary>Fired by <see cref="RequestDiagnostics"/>.</summary>
    public static event Action? DiagnosticsRequested;

    /// <summary>True once the game process has started quitting: nothing further should
    /// call into the game.</summary>
    public static bool Quitting { get; private set; }

    private static MelonPreferences_Entry<int> quitWatchdogSeconds = null!;

    /// <summary>
    /// Runs before any other code in this assembly, so the preference and the quit handler exist
    /// before any mod uses Core.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        var category = MelonPreferences.CreateCategory("PelriDex");
        // The game can hang on exit under Proton. The watchdog ends the process this long
        // after quitting began, unless the game has already exited. 0 disables it.
        quitWatchdogSeconds = category.CreateEntry("QuitWatchdogSeconds", 30,
            description: "The game can hang on exit under Proton after everything is saved. If it is still running this many seconds after quitting, end it. 0 = never.");
        MelonEvents.OnApplicationDefiniteQuit.Subscribe(OnDefiniteQuit);
    }

    public static void RequestDiagnostics()
    {
        foreach (Action h in DiagnosticsRequested?.GetInvocationList() ?? Array.Empty<Delegate>())
        {
            try { h(); }
            catch (Exception e) { Log.Error(e.ToString()); }
        }
    }

    private static void OnDefiniteQuit()
    {
        // Order matters: Quitting stops sends and handlers first, then the native hooks are
        // removed, then the watchdog starts.
        Quitting = true;
        Patches.DetachNative();
        // If Init never created the entry this falls back to 0, which disables the watchdog.
        StartQuitWatchdog(quitWatchdogSeconds?.Value ?? 0);
    }

    private static void StartQuitWatchdog(int seconds)
    {
        // Zero or a negative value disables the watchdog.
        if (seconds <= 0) return;
        // As a background thread it doesn't keep the process alive; if the game exits first, the
        // thread ends with it.
        new Thread(() =>
        {
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            Log.Warning($"Still running {seconds} s after quitting; ending the process (QuitWatchdogSeconds)");
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        })
        { IsBackground = true, Name = "PelriDex quit watchdog" }.Start();
    }
}

/// <summary>Patching helpers shared by the mods bundled with this framework.</summary>
public static class Patches
{
    private static readonly Harmony harmony = new("PelriDex");

    /// <summary>Apply a Harmony prefix and/or postfix method to a target.</summary>
    internal static void Apply(System.Reflection.MethodBase target, Type patches)
    {
        // Prefix and Postfix are looked up by name, private or public, and either may be missing.
        var pre = patches.GetMethod("Prefix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        var post = patches.GetMethod("Postfix", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        harmony.Patch(target,
            prefix: pre != null ? new HarmonyMethod(pre) : null,
            postfix: post != null ? new HarmonyMethod(post) : null);
    }

    internal static void Apply(System.Reflection.MethodBase target, HarmonyMethod? prefix, HarmonyMethod? postfix)
        => harmony.Patch(target, prefix: prefix, postfix: postfix);

    /// <summary>Friendly wrapper over <see cref="NativeHook{T}"/>.</summary>
    internal static T Native<T>(nint target, T detour) where T : Delegate
    {
        // Once quitting, every native hook has already been detached: attach no new ones.
        if (Core.Quitting) return Marshal.GetDelegateForFunctionPointer<T>(target);
        // When quitting, the caller gets a delegate for the unhooked target, so calling "original"
        // still reaches the game.
        var hook = new NativeHook<T>(target, Marshal.GetFunctionPointerForDelegate(detour));
        hook.Attach();
        // Detaching is skipped for a hook that is no longer attached.
        detachers.Add(() => { if (hook.IsHooked) hook.Detach(); });
        // Native code holds only a function pointer to the detour, so the delegate must stay
        // referenced or it can be collected while still called.
        keepAlive.Add(detour);
        keepAlive.Add(hook);
        return hook.Trampoline;
    }

    private static readonly List<object> keepAlive = new();
    private static readonly List<Action> detachers = new();

    /// <summary>Detach every native hook: called once the process has started quitting.</summary>
    internal static void DetachNative()
    {
        foreach (var d in detachers)
        {
            try { d(); } catch (Exception e) { Core.Log.Error("Detaching a hook: " + e.Message); }
        }
        // Cleared so that a second call has nothing left to detach.
        detachers.Clear();
    }

    /// <summary>Look up a method, failing loudly if the game no longer has it.</summary>
    public static System.Reflection.MethodInfo Method(Type type, string name, Type[]? args = null)
    {
        // Without an argument list, GetMethod throws AmbiguousMatchException when the name is
        // overloaded.
        var m = args != null ? type.GetMethod(name, args) : type.GetMethod(name);
        return m ?? throw new MissingMethodException(type.FullName, name);
    }

    /// <summary>Native method pointer behind a generated IL2CPP method wrapper.</summary>
    internal static nint NativePointer(System.Reflection.MethodBase method)
        => Marshal.ReadIntPtr((nint)Il2CppInterop.Common.Il2CppInteropUtils.GetIl2CppMethodInfoPointerFieldForGeneratedMethod(method).GetValue(null)!);
}
