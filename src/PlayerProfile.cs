using BepInEx.Logging;
using Il2CppInterop.Runtime;
using SI.Bindable;
using SI.Core;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace EasyTrainingTalks;

/// <summary>
/// Opens the game's Player Profile page (PlayerReport) for a player: the panel already loaded,
/// or the one at its address.
/// </summary>
internal static class PlayerProfile
{
    const string PanelName = "PlayerReport";
    const string Parameter = "player";
    const string PanelGuid = "77188c7bbd58fe54f9aa75e6d2c9a146";

    public static bool Open(TypedValue person)
    {
        // Returns false without opening anything when there is no person or no PanelManager. True
        // only means an open was requested.
        if (person == null || person.IsNull || !ManualSingleton<PanelManager>.Exists()) return false;
        var manager = ManualSingleton<PanelManager>.Instance;
        if (manager == null) return false;
        var value = TypedValue.CreateCopyFrom(person);
        var loaded = Loaded(manager);
        // A panel that is already loaded is preferred. Otherwise the panel is fetched by its asset
        // GUID.
        if (loaded != null) manager.Open(loaded, Parameter, value, null, null, default);
        else manager.Open(new AssetReferenceT<PanelID>(PanelGuid), Parameter, value, null, null, default);
        return true;
    }

    // an already loaded panel is opened as it is rather than fetched by its address
    static PanelID Loaded(PanelManager manager)
    {
        var panels = manager.Panels;
        // Returns the first panel with that name. Null entries are skipped.
        for (int i = 0; panels != null && i < panels.Count; i++) if (panels[i]?.name == PanelName) return panels[i];
        return null;
    }
}
