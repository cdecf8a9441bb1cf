// A stand-in for the game's data layer: the binding subsystem. Paths such as "Human.Club.TrainingTeams" are
// resolved field by field from held nodes (the root records "Human" and "Game" are held nodes too), a bind is
// answered on a later frame and again whenever its value changes, and the native methods that the plug-in
// calls through il2cpp_runtime_invoke lead here (the argument layout is the one written down with the
// plug-in: an out key first, a span as a pointer to { chars, length }, objects as their pointers).
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using SI.Core;

namespace SI.Bindable;

public unsafe class Bindings : Il2CppSystem.Object
{
    /// <summary>A handle to a held node or a bind.</summary>
    public struct Key
    {
        public ulong m_key;

        public Key(ulong key) => m_key = key;
    }

    /// <summary>Called with a bind's key and its value when the value arrives or changes.</summary>
    public sealed class ValueChangedCallback : Il2CppSystem.MulticastDelegate
    {
        public ValueChangedCallback(System.Delegate target) : base(target) { }

        public void Invoke(Key key, TypedValue value) => Target?.DynamicInvoke(key, value);

        public static explicit operator ValueChangedCallback(Action<Key, TypedValue> action) => action == null ? null : new(action);
    }

    [StructLayout(LayoutKind.Sequential)]
    struct NativeSpan
    {
        public IntPtr chars;
        public int length;
    }

    // Bind(out Key, ref Key root, ReadOnlySpan<char> relativePath, ValueChangedCallback).
    static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
        IL2CPP.RegisterMethod(BindUnder);

    // Bind(out Key, ReadOnlySpan<char> path, ValueChangedCallback).
    static readonly IntPtr NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_ValueChangedCallback_0 =
        IL2CPP.RegisterMethod(BindPath);

    // Set(out Key, ReadOnlySpan<char> path, TypedValue value).
    static readonly IntPtr NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_0 =
        IL2CPP.RegisterMethod(SetPath);

    static IntPtr BindUnder(IntPtr obj, void** args) =>
        Answer(args, Subsystem(obj).Bind(ref *(Key*)args[1], Text(args[2]), IL2CPP.PointerToObject<ValueChangedCallback>((IntPtr)args[3])));

    static IntPtr BindPath(IntPtr obj, void** args)
    {
        var top = new Key(0);
        return Answer(args, Subsystem(obj).Bind(ref top, Text(args[1]), IL2CPP.PointerToObject<ValueChangedCallback>((IntPtr)args[2])));
    }

    static IntPtr SetPath(IntPtr obj, void** args) =>
        Answer(args, Subsystem(obj).Set(Text(args[1]), IL2CPP.PointerToObject<TypedValue>((IntPtr)args[2])));

    static BindingSubsystem Subsystem(IntPtr obj) =>
        IL2CPP.PointerToObject<BindingSubsystem>(obj) ?? throw new NullReferenceException("no binding subsystem");

    static string Text(void* span) => new((char*)((NativeSpan*)span)->chars, 0, ((NativeSpan*)span)->length);

    /// <summary>Writes the key into the out slot; the method itself returns nothing.</summary>
    static IntPtr Answer(void** args, Key key)
    {
        *(Key*)args[0] = key;
        return IntPtr.Zero;
    }
}

/// <summary>The game's bindings: held nodes, binds on paths, and the fields the game works out.</summary>
public class BindingSubsystem : Bindings
{
    /// <summary>Works out a field that no record stores, from the value it is read on and from held values:
    /// <c>held(name)</c> gives the value held under that name beside the path's nearest held node or above
    /// it. Returns null where there is no such field.</summary>
    public delegate TypedValue ComputedField(TypedValue owner, Func<string, TypedValue> held);

    sealed class Node
    {
        public string Name;
        public Node Parent;
        public ulong Key;
        public TypedValue Value;
        public readonly Dictionary<string, Node> Children = new(StringComparer.OrdinalIgnoreCase);
    }

    sealed class Watch
    {
        public ulong From;
        public string Path;
        public ValueChangedCallback Callback;
        public int Frame;
        public bool Answered;
        public int Last;
    }

    static readonly TypedValue Nothing = TypedValue.Create<Il2CppSystem.Object>(null);

    readonly Node top = new();
    readonly Dictionary<ulong, Node> nodes = new();
    readonly Dictionary<ulong, Watch> watches = new();
    readonly Dictionary<string, ComputedField> computed = new(StringComparer.OrdinalIgnoreCase);
    ulong lastKey;
    int frame;

    /// <summary>Gives the value a reference stands for, so paths go on through it; set by the game's world.</summary>
    public Func<InteropReference, TypedValue> Dereference { get; set; }

    /// <summary>Makes <paramref name="field"/> a field the game works out where a record doesn't store it.</summary>
    public void Compute(string field, ComputedField compute) => computed[field] = compute;

    /// <summary>Holds a value at a path, making the nodes on the way, and gives the node's key. Holding at
    /// the same path again replaces the value; the top-level nodes are the game's roots, such as "Human".</summary>
    public Key Set(string path, TypedValue value)
    {
        var node = top;
        foreach (var name in Split(path))
        {
            if (!node.Children.TryGetValue(name, out var child))
                node.Children[name] = child = new Node { Name = name, Parent = node };
            node = child;
        }
        node.Value = value;
        node.Key = ++lastKey;
        nodes[node.Key] = node;
        return new Key(node.Key);
    }

    /// <summary>Binds a path, relative to a node's or a bind's key (0 for the top), and gives the bind's key.
    /// The callback is answered from <see cref="Frame"/>, never within this call.</summary>
    public Key Bind(ref Key root, string path, ValueChangedCallback callback)
    {
        watches[++lastKey] = new Watch { From = root.m_key, Path = path, Callback = callback, Frame = frame };
        return new Key(lastKey);
    }

    public void Unbind(ref Key key, ValueChangedCallback callback)
    {
        if (watches.TryGetValue(key.m_key, out var watch) && (callback == null || watch.Callback == callback))
            watches.Remove(key.m_key);
    }

    /// <summary>Drops a held node's value, and the node itself once nothing is held under it.</summary>
    public void Remove(ref Key key)
    {
        if (!nodes.Remove(key.m_key, out var node) || node.Key != key.m_key)
            return;
        node.Key = 0;
        node.Value = null;
        for (; node.Parent != null && node.Value == null && node.Children.Count == 0; node = node.Parent)
            node.Parent.Children.Remove(node.Name);
    }

    /// <summary>The value at a path relative to a node's or a bind's key (0 for the top), or null.</summary>
    public TypedValue Resolve(Key root, string path) => Resolve(root.m_key, path);

    TypedValue Resolve(ulong from, string path)
    {
        if (from == 0)
            return Walk(top, path);
        if (nodes.TryGetValue(from, out var node))
            return Walk(node, path);
        return watches.TryGetValue(from, out var watch) ? Resolve(watch.From, watch.Path + "." + path) : null;
    }

    /// <summary>One frame of the game: every bind made before this frame is answered if it has not been
    /// yet or if its value has changed. The game calls this once a frame, before the plug-ins' updates.</summary>
    public void Frame()
    {
        frame++;
        foreach (var (key, watch) in watches.ToList())
        {
            if (watch.Frame >= frame || !watches.ContainsKey(key))
                continue;
            var value = Resolve(watch.From, watch.Path) ?? Nothing;
            var print = Fingerprint(value, 4);
            if (watch.Answered && print == watch.Last)
                continue;
            watch.Answered = true;
            watch.Last = print;
            watch.Callback?.Invoke(new Key(key), value);
        }
    }

    static string[] Split(string path) => path.Split('.', StringSplitOptions.RemoveEmptyEntries);

    // Goes down the held nodes as far as the path names them, then on through the fields of the value held
    // there.
    TypedValue Walk(Node node, string path)
    {
        var names = Split(path);
        var i = 0;
        for (; i < names.Length && node.Children.TryGetValue(names[i], out var child); i++)
            node = child;
        var value = node.Value;
        for (; i < names.Length && value != null; i++)
            value = Field(value, names[i], node);
        return value;
    }

    TypedValue Field(TypedValue owner, string name, Node context)
    {
        if (owner.IsNull)
            return null;
        var record = owner.Value as Record ?? (owner.Value is InteropReference reference ? Dereference?.Invoke(reference)?.Value as Record : null);
        return record?[name] ?? (computed.TryGetValue(name, out var compute) ? compute(owner, held => Held(context, held)) : null);
    }

    static TypedValue Held(Node context, string name)
    {
        for (var node = context; node != null; node = node.Parent)
            if (node.Children.TryGetValue(name, out var child) && child.Value != null)
                return child.Value;
        return null;
    }

    // The contents of a value to the given depth, so a bind sees a change made inside a record it holds.
    static int Fingerprint(TypedValue value, int depth)
    {
        var hash = new HashCode();
        hash.Add(value?.Value?.GetType());
        switch (value?.Value)
        {
            case null:
                break;
            case Record record when depth > 0:
                foreach (var (id, field) in record)
                {
                    hash.Add(id);
                    hash.Add(Fingerprint(field, depth - 1));
                }
                break;
            case Il2CppSystem.Collections.Generic.List<TypedValue> list when depth > 0:
                foreach (var item in list)
                    hash.Add(Fingerprint(item, depth - 1));
                break;
            case InteropReference reference:
                foreach (var pair in reference.m_id)
                    hash.Add(pair);
                break;
            case var other:
                hash.Add(other);
                break;
        }
        return hash.ToHashCode();
    }
}
