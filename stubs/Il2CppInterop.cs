// Stand-in for Il2CppInterop: wrappers over native objects, the IL2CPP calls the library makes,
// arrays laid out as IL2CPP lays them out, and delegate conversion, in plain managed code.
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.Runtime;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>A wrapper over a native object. Here the pointer is a GCHandle of the game's object, so
    /// every wrapper of one pointer sees one object.</summary>
    public class Il2CppObjectBase
    {
        public Il2CppObjectBase(nint pointer) => Pointer = pointer;

        public nint Pointer { get; }

        internal object Native => GCHandle.FromIntPtr(Pointer).Target!;

        internal static nint Alloc(object native) => GCHandle.ToIntPtr(GCHandle.Alloc(native));

        public T Cast<T>() where T : Il2CppObjectBase => (T)Activator.CreateInstance(typeof(T), Pointer)!;
    }
}

namespace Il2CppInterop.Runtime.Runtime
{
    /// <summary>The header of every IL2CPP object.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Il2CppObject
    {
        public nint klass;
        public nint monitor;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>Native memory laid out as an IL2CPP array: header, bounds pointer, max_length, elements.</summary>
    public unsafe class Il2CppStructArray<T> : Il2CppObjectBase where T : unmanaged
    {
        private static readonly int header = sizeof(Il2CppObject) + 2 * IntPtr.Size;

        public Il2CppStructArray(T[] items) : base(Marshal.AllocHGlobal(header + items.Length * sizeof(T)))
        {
            Length = items.Length;
            new Span<byte>((void*)Pointer, header).Clear();
            Marshal.WriteIntPtr(Pointer, sizeof(Il2CppObject) + IntPtr.Size, (nint)items.Length);
            items.AsSpan().CopyTo(new Span<T>((void*)(Pointer + header), items.Length));
        }

        ~Il2CppStructArray() => Marshal.FreeHGlobal(Pointer);

        public int Length { get; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppClassPointerStore<T>
    {
        public static nint NativeClassPtr;

        // As in IL2CPP, the wrapper type's static constructor registers its class.
        static Il2CppClassPointerStore() => RuntimeHelpers.RunClassConstructor(typeof(T).TypeHandle);
    }

    /// <summary>The IL2CPP calls the library makes. A class is a GCHandle of its size and fields; a field, of its
    /// name (a native string) and its offset from the start of the boxed object.</summary>
    public static unsafe class IL2CPP
    {
        private sealed record Field(nint Name, uint Offset);
        private sealed record Class(int Size, nint[] Fields);

        /// <summary>A class whose instance fields each take one word after the object header.</summary>
        internal static nint DefineClass(params string[] names) => Il2CppObjectBase.Alloc(new Class(
            sizeof(Il2CppObject) + names.Length * IntPtr.Size,
            names.Select((n, i) => Il2CppObjectBase.Alloc(new Field(Marshal.StringToHGlobalAnsi(n), (uint)(sizeof(Il2CppObject) + i * IntPtr.Size)))).ToArray()));

        private static T Get<T>(nint handle) => (T)GCHandle.FromIntPtr(handle).Target!;

        public static nint il2cpp_class_get_fields(nint klass, ref nint iter)
        {
            var fields = Get<Class>(klass).Fields;
            return iter < fields.Length ? fields[iter++] : IntPtr.Zero;
        }

        public static nint il2cpp_field_get_name(nint field) => Get<Field>(field).Name;

        public static uint il2cpp_field_get_offset(nint field) => Get<Field>(field).Offset;

        /// <summary>A zeroed object of the class, its header pointing at the class. The stand-in has no
        /// collector, so it is never freed.</summary>
        public static nint il2cpp_object_new(nint klass)
        {
            int size = Get<Class>(klass).Size;
            nint o = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)o, size).Clear();
            Marshal.WriteIntPtr(o, klass);
            return o;
        }
    }

    public static class DelegateSupport
    {
        /// <summary>An Il2CppSystem delegate that calls the managed one.</summary>
        public static T ConvertDelegate<T>(Delegate d) where T : Il2CppObjectBase
            => (T)Activator.CreateInstance(typeof(T), Il2CppObjectBase.Alloc(d))!;
    }
}

namespace Il2CppInterop.Common
{
    public static class Il2CppInteropUtils
    {
        /// <summary>The static field that holds the address of the method's MethodInfo.</summary>
        public static FieldInfo GetIl2CppMethodInfoPointerFieldForGeneratedMethod(MethodBase method)
            => method.DeclaringType!.GetField("NativeMethodInfoPtr_" + method.Name, BindingFlags.Static | BindingFlags.NonPublic)!;
    }
}
