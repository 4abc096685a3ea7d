// Stand-in for MelonLoader: its logger, preferences, quit event and native hooks, in plain managed code.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string name;
            public Instance(string name) => this.name = name;
            public void Msg(string txt) => Console.WriteLine($"[{name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{name}] [Warning] {txt}");
            public void Error(string txt) => Console.WriteLine($"[{name}] [Error] {txt}");
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier) => new(identifier);
    }

    public class MelonPreferences_Category
    {
        private readonly string identifier;
        internal MelonPreferences_Category(string identifier) => this.identifier = identifier;

        /// <summary>The value in UserData/MelonPreferences.cfg, or the default where the file, table or key is absent.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string? display_name = null, string? description = null)
        {
            var path = Path.Combine("UserData", "MelonPreferences.cfg");
            var entry = new MelonPreferences_Entry<T> { Value = default_value };
            if (File.Exists(path) && TomlParser.ParseFile(path).TryGetValue(this.identifier, out var table)
                && table is TomlTable t && t.TryGetValue(identifier, out var value))
                entry.Value = TomletMain.To<T>(value);
            return entry;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; } = default!;
    }

    public static class MelonEvents
    {
        /// <summary>Invoked by whoever plays the game when it quits.</summary>
        public static readonly MelonEvent OnApplicationDefiniteQuit = new();
    }

    public class MelonEvent
    {
        private Action? subscribers;
        public void Subscribe(Action action) => subscribers += action;
        public void Invoke() => subscribers?.Invoke();
    }
}

namespace MelonLoader.NativeUtils
{
    /// <summary>
    /// Machine code can't be rewritten here: the stand-in game calls each native method through
    /// <see cref="NativeHooks.Resolve"/>, which reaches the attached detour.
    /// </summary>
    public class NativeHook<T> where T : Delegate
    {
        private readonly nint target, detour;
        private T? trampoline;

        public NativeHook(nint target, nint detour)
        {
            this.target = target;
            this.detour = detour;
        }

        public bool IsHooked { get; private set; }

        /// <summary>Calls the original target.</summary>
        public T Trampoline => trampoline ??= Marshal.GetDelegateForFunctionPointer<T>(target);

        public void Attach()
        {
            NativeHooks.Table[target] = detour;
            IsHooked = true;
        }

        public void Detach()
        {
            NativeHooks.Table.TryRemove(target, out _);
            IsHooked = false;
        }
    }

    public static class NativeHooks
    {
        internal static readonly ConcurrentDictionary<nint, nint> Table = new();

        /// <summary>What a call to the native function at target reaches: its detour, or itself.</summary>
        public static nint Resolve(nint target) => Table.TryGetValue(target, out var detour) ? detour : target;
    }
}
