// A stand-in for the game's data layer: the numbered identifiers of properties and contexts, with the sets
// that give their names.

namespace SI.Core;

public struct PropertyID
{
    public uint id;

    public PropertyID(uint id) => this.id = id;
}

public struct ContextID
{
    public uint id;
}

/// <summary>What a set knows about one identifier.</summary>
public class IdentifierInfo : Il2CppSystem.Object
{
    public string Name { get; init; }
}

public class PropertyIDInfo : IdentifierInfo
{
}

public class ContextIDInfo : IdentifierInfo
{
}

/// <summary>A set of identifiers of one kind, with what is known about each.</summary>
public class IdentifierSet<TSet, TId, TInfo> : Il2CppSystem.Object
    where TSet : IdentifierSet<TSet, TId, TInfo>, new()
    where TInfo : IdentifierInfo
{
    public static TSet Instance { get; } = new();

    protected readonly Dictionary<TId, TInfo> infos = new();

    /// <summary>What is known about the identifier, or null for one without a name.</summary>
    public TInfo GetInfo(TId id) => infos.GetValueOrDefault(id);
}

/// <summary>The property ids: each name the game's records use gets a number once.</summary>
public class PropertyIdentifierSet : IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo>
{
    readonly Dictionary<string, uint> ids = new(StringComparer.OrdinalIgnoreCase);
    uint last;

    /// <summary>The id of a property name, numbered on first use. A name written as a number is that
    /// number, a property without a name.</summary>
    public PropertyID Of(string name)
    {
        if (!TryFind(name, out var id))
        {
            ids[name] = id = ++last;
            infos[new PropertyID(id)] = new PropertyIDInfo { Name = name };
        }
        return new PropertyID(id);
    }

    /// <summary>The id of a property name already numbered, or of a name written as a number.</summary>
    public bool TryFind(string name, out uint id) => ids.TryGetValue(name, out id) || uint.TryParse(name, out id);

    /// <summary>Lists every named property.</summary>
    public static void GetPropertiesInternal(Il2CppSystem.Collections.Generic.List<PropertyID> list)
    {
        foreach (var id in Instance.ids.Values)
            list.Add(new PropertyID(id));
    }
}

public class ContextIdentifierSet : IdentifierSet<ContextIdentifierSet, ContextID, ContextIDInfo>
{
}
