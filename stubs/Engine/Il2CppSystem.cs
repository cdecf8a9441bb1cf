// A stand-in for the IL2CPP runtime's own copy of the base class library: the few types that the plug-in and
// the game's types pass across.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Object(IntPtr pointer) : base(pointer) { }

        public Type GetIl2CppType() => Type.From(GetType());

        public override string ToString() => GetType().Name;
    }

    public class Type : Object
    {
        public System.Type Managed { get; private init; }

        public string Name => Managed.Name;

        public static Type From(System.Type type) => new() { Managed = type };
    }

    public class Exception : Object
    {
        public Exception(string message) => Message = message;

        public string Message { get; }
    }

    /// <summary>A native delegate: it wraps a managed one and calls it.</summary>
    public class Delegate : Object
    {
        public Delegate(System.Delegate target) => Target = target;

        public System.Delegate Target { get; protected set; }

        public object DynamicInvoke(params object[] args) => Target?.DynamicInvoke(args);
    }

    public class MulticastDelegate : Delegate
    {
        public MulticastDelegate(System.Delegate target) : base(target) { }

        /// <summary>Combines two native delegates of the same type into a new one that calls both.</summary>
        public static T Combine<T>(T a, T b) where T : MulticastDelegate
        {
            if (a == null) return b;
            if (b == null) return a;
            var combined = (T)a.MemberwiseClone();
            combined.Target = System.Delegate.Combine(a.Target, b.Target);
            return combined;
        }
    }

    public class Action : MulticastDelegate
    {
        public Action(System.Delegate target) : base(target) { }

        public void Invoke() => Target?.DynamicInvoke();

        public static Action operator +(Action a, Action b) => Combine(a, b);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The native list: a managed list behind the native shape.</summary>
    public class List<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> items;

        public List() => items = new();

        public List(IEnumerable<T> from) => items = new(from);

        public int Count => items.Count;

        public T this[int index] => items[index];

        public void Add(T item) => items.Add(item);

        public bool Contains(T item) => items.Contains(item);

        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}
