using Il2CppFusion;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace PelriDex;

/// <summary>
/// A living set of one game type, with create/destroy events.
/// Instances are registered from the game's own lifecycle methods rather than searched for.
/// </summary>
public sealed partial class Tracked<T> where T : UnityEngine.Object
{
    private readonly List<T> items = new();
    private readonly HashSet<nint> pointers = new();
    private readonly Func<nint, T> wrap;
    private readonly Action<Tracked<T>> install;
    private Action<T>? added;
    private Action<T>? removed;
    private bool installed;

    internal Tracked(Func<nint, T> wrap, Action<Tracked<T>> install)
    {
        this.wrap = wrap;
        this.install = install;
    }

    /// <summary>Runs when an instance is registered. Already-known instances fire immediately.</summary>
    public event Action<T> Added
    {
        add
        {
            // Install comes before the replay so no instance registered by the hooks is missed.
            // The replay runs over a copy because a handler may change the list.
            Install();
            Prune();
            foreach (var i in items.ToArray()) Safe(value, i);
            added += value;
        }
        remove => added -= value;
    }

    public event Action<T> Removed
    {
        add
        {
            Install();
            removed += value;
        }
        remove => removed -= value;
    }

    /// <summary>Current instances (dead ones are pruned on access).</summary>
    public IReadOnlyList<T> Items
    {
        get
        {
            Install();
            Prune();
            return items;
        }
    }

    private void Install()
    {
        if (installed) return;
        installed = true;
        install(this);
    }

    internal void Add(nint p)
    {
        // The pointer set ignores repeated lifecycle calls for the same native object.
        if (!pointers.Add(p)) return; // already known
        var o = wrap(p);
        items.Add(o);
        Raise(added, o);
    }

    internal void Remove(nint p)
    {
        // A pointer that isn't known is ignored, as Add ignores one that is.
        if (!pointers.Remove(p)) return;
        int i = items.FindIndex(o => o.Pointer == p);
        var gone = items[i];
        items.RemoveAt(i);
        Raise(removed, gone);
    }

    private void Prune()
    {
        for (int i = items.Count - 1; i >= 0; i--)
        {
            // Unity's equality reports a destroyed object as null while the wrapper itself still
            // exists.
            if (items[i] != null) continue;
            var gone = items[i];
            // The wrapper still holds its native pointer, so that address can register again
            // later.
            pointers.Remove(gone.Pointer);
            items.RemoveAt(i);
            // Removed also fires here, for instances whose type has no removal hook.
            Raise(removed, gone);
        }
    }

    private static void Raise(Action<T>? handlers, T o)
    {
        if (handlers == null) return;
        foreach (Action<T> h in handlers.GetInvocationList()) Safe(h, o);
    }

    private static void Safe(Action<T> handler, T o)
    {
        try { handler(o); } catch (Exception e) { Core.Log.Error(e.ToString()); }
    }
}
