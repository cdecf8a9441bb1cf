// A stand-in for the engine's addressable assets: a reference to an asset by its GUID, which the game loads
// when it is asked for.
namespace UnityEngine.AddressableAssets;

public class AssetReference : Il2CppSystem.Object
{
    public AssetReference(string guid) => AssetGUID = guid;

    public string AssetGUID { get; }
}

public class AssetReferenceT<TObject> : AssetReference
{
    public AssetReferenceT(string guid) : base(guid) { }
}
