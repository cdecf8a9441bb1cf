using System;
using System.Collections.Generic;
using System.Reflection;
using SI.Bindable;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;

namespace EasyTrainingTalks;

// Binds through the game's native binder directly. Every bound callback is kept alive
// here until Forget lets it go.
internal static partial class NativeBindings
{
    private static readonly Dictionary<string, System.IntPtr> methods = new();
    /// <summary>
    /// Entries are compared by reference, so Forget must get the very wrapper that was bound.
    /// </summary>
    private static readonly HashSet<Il2CppObjectBase> keepAlive = new(ReferenceEqualityComparer.Instance);
    // The shapes are told apart structurally: where the owner-less bind is missing,
    // the binds take an owner.
    private static readonly bool bindTakesOwner =
        typeof(Bindings).GetField("NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            BindingFlags.Static | BindingFlags.NonPublic) == null;

    private static System.IntPtr Method(string field)
    {
        // Pointers are cached per field name. A missing field or a zero pointer throws and is not
        // cached, so the next call looks again.
        if (methods.TryGetValue(field, out var cached)) return cached;
        var found = typeof(Bindings).GetField(field, BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(nameof(Bindings), field);
        var pointer = (System.IntPtr)found.GetValue(null)!;
        if (pointer == System.IntPtr.Zero) throw new InvalidOperationException("no native method for " + field);
        return methods[field] = pointer;
    }

    public static ulong Bind(SI.Bindable.Bindings bindings, ulong root, string relativePath,
        SI.Bindable.Bindings.ValueChangedCallback callback)
    {
        // The callback is held before the native call, so a throwing Invoke still leaves it held
        // until Forget.
        keepAlive.Add(callback);
        return Invoke(bindTakesOwner ? "NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0"
                                     : "NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, root, relativePath, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }

    public static ulong Bind(SI.Bindable.Bindings bindings, string path, SI.Bindable.Bindings.ValueChangedCallback callback)
    {
        keepAlive.Add(callback);
        // This path-only shape passes a null root key.
        return Invoke(bindTakesOwner ? "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0"
                                     : "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0",
            bindings, null, path, IL2CPP.Il2CppObjectBaseToPtrNotNull(callback));
    }

    public static void Forget(Il2CppObjectBase callback) => keepAlive.Remove(callback);

    /// <summary>
    /// Writes a value at a path, creating the node there, and gives that node's key for Remove.
    /// </summary>
    public static ulong Set(SI.Bindable.Bindings bindings, string path, SI.Core.TypedValue value) =>
        Invoke("NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0",
            bindings, null, path, IL2CPP.Il2CppObjectBaseToPtr(value));

    // The path goes across as a span of its characters: their address and how many there are.
    private struct CharSpan
    {
        public System.IntPtr Chars;
        public int Length;
    }

    /// <summary>
    /// Calls a binder method by its pointer field. The arguments go as IL2CPP passes them: the key the call
    /// makes comes back through the first, then the root key when there is one, the path, no owner where the
    /// method takes one, and last the callback or value as its object pointer.
    /// </summary>
    private static unsafe ulong Invoke(string field, SI.Bindable.Bindings bindings, ulong? root, string path,
        System.IntPtr last)
    {
        // The method is looked up first, so a missing one throws before anything is passed.
        var method = Method(field);
        ulong made = 0, rootKey = root ?? 0;
        fixed (char* chars = path ?? "")
        {
            var span = new CharSpan { Chars = (System.IntPtr)chars, Length = path?.Length ?? 0 };
            var args = stackalloc System.IntPtr[5];
            var count = 0;
            args[count++] = (System.IntPtr)(&made);
            if (root != null) args[count++] = (System.IntPtr)(&rootKey);
            args[count++] = (System.IntPtr)(&span);
            if (field.Contains("_Object_")) args[count++] = System.IntPtr.Zero;
            args[count] = last;
            var exception = System.IntPtr.Zero;
            IL2CPP.il2cpp_runtime_invoke(method, IL2CPP.Il2CppObjectBaseToPtrNotNull(bindings), (void**)args, ref exception);
            // A native exception is thrown on here with its message, and no key is given.
            if (exception != System.IntPtr.Zero)
                throw new InvalidOperationException(field + ": " +
                    (IL2CPP.PointerToObject<Il2CppSystem.Exception>(exception)?.Message ?? "native exception"));
        }
        return made;
    }
}
