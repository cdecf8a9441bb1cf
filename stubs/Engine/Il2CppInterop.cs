// A stand-in for the IL2CPP interop layer: managed objects stand for the game's native ones, a pointer is a
// handle to the managed object, and a native method pointer is a handle to a managed function that
// il2cpp_runtime_invoke calls.
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    /// <summary>The base of every object that stands for a native one.</summary>
    public class Il2CppObjectBase
    {
        IntPtr pointer;

        public Il2CppObjectBase() { }

        public Il2CppObjectBase(IntPtr pointer) { }

        /// <summary>The object's native address: a handle that IL2CPP.PointerToObject turns back into it.</summary>
        public IntPtr Pointer => pointer != IntPtr.Zero ? pointer : pointer = GCHandle.ToIntPtr(GCHandle.Alloc(this));

        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime
{
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>A native function: the object it is called on and its arguments, each given as a pointer to
    /// the argument's value. It returns a pointer to its boxed result, or zero.</summary>
    public unsafe delegate IntPtr NativeMethod(IntPtr obj, void** args);

    public static unsafe class IL2CPP
    {
        static readonly List<NativeMethod> methods = new();

        /// <summary>Registers a managed function as a native method and gives its pointer.</summary>
        public static IntPtr RegisterMethod(NativeMethod method)
        {
            lock (methods)
            {
                methods.Add(method);
                return new IntPtr(methods.Count);
            }
        }

        public static IntPtr il2cpp_runtime_invoke(IntPtr method, IntPtr obj, void** param, ref IntPtr exc)
        {
            NativeMethod target;
            lock (methods)
                target = method.ToInt64() is var i && i > 0 && i <= methods.Count ? methods[(int)i - 1] : null;
            if (target == null) throw new InvalidOperationException("no native method at " + method);
            try { return target(obj, param); }
            catch (Exception e)
            {
                exc = ObjectToPointer(new Il2CppSystem.Exception(e.Message));
                return IntPtr.Zero;
            }
        }

        public static IntPtr Il2CppObjectBaseToPtr(Il2CppObjectBase obj) => obj?.Pointer ?? IntPtr.Zero;

        public static IntPtr Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj) =>
            obj?.Pointer ?? throw new NullReferenceException("object is null");

        public static IntPtr ObjectToPointer(Il2CppObjectBase obj) => Il2CppObjectBaseToPtr(obj);

        /// <summary>The object a pointer stands for.</summary>
        public static T PointerToObject<T>(IntPtr pointer) where T : class =>
            pointer == IntPtr.Zero ? null : GCHandle.FromIntPtr(pointer).Target as T;
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in the native delegate type <typeparamref name="T"/>.</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppSystem.Delegate =>
            @delegate == null ? null : (T)Activator.CreateInstance(typeof(T), @delegate);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        static readonly HashSet<Type> registered = new();

        public static bool IsTypeRegisteredInIl2Cpp(Type type) => registered.Contains(type);

        /// <summary>A type must be registered before the engine can create it as a component.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    /// <summary>A native array of objects, as the engine hands out its lists of objects.</summary>
    public class Il2CppReferenceArray<T> : Il2CppObjectBase, IEnumerable<T> where T : Il2CppObjectBase
    {
        readonly T[] items;

        public Il2CppReferenceArray(T[] items) => this.items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
