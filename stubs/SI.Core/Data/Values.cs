// A stand-in for the game's data layer: the typed values, and the records of numbered fields that the
// bindings hand out.
using System.Collections;
using System.Globalization;

namespace SI.Core;

/// <summary>A value of any type the game passes around: text, a number, a record, a list or a reference.</summary>
public class TypedValue : Il2CppSystem.Object
{
    readonly System.Type type;

    TypedValue(object value, System.Type type)
    {
        Value = value;
        this.type = type;
    }

    /// <summary>The wrapped value as it is held: a plain number or text, or a native object.</summary>
    internal object Value { get; }

    public Il2CppSystem.Type DataType => Il2CppSystem.Type.From(type);

    public bool IsNull => Value == null;

    public static TypedValue Create<T>(T value) => new(value, typeof(T));

    /// <summary>A new value wrapping the same contents; a record or list inside is shared, as the game shares it.</summary>
    public static TypedValue CreateCopyFrom(TypedValue other) => new(other.Value, other.type);

    /// <summary>The native object inside (a record, a list, a reference), or null for plain numbers and text.</summary>
    public Il2CppSystem.Object Get() => Value as Il2CppSystem.Object;

    /// <summary>The value as text: numbers in the invariant culture, booleans as "True" and "False".</summary>
    public string AsString() => Value switch
    {
        null => null,
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => Value.ToString(),
    };
}

/// <summary>A record: fields numbered by their property id, each holding a typed value.</summary>
public class Record : Il2CppSystem.Object, IEnumerable<KeyValuePair<uint, TypedValue>>
{
    readonly Dictionary<uint, TypedValue> fields = new();

    public int Count => fields.Count;

    /// <summary>A field by its property name, or by its number written out; setting null drops the field.
    /// The game's world fills its records through this.</summary>
    public TypedValue this[string name]
    {
        get => PropertyIdentifierSet.Instance.TryFind(name, out var id) ? fields.GetValueOrDefault(id) : null;
        set
        {
            var id = PropertyIdentifierSet.Instance.Of(name).id;
            if (value == null) fields.Remove(id);
            else fields[id] = value;
        }
    }

    public IEnumerator<KeyValuePair<uint, TypedValue>> GetEnumerator() => fields.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
