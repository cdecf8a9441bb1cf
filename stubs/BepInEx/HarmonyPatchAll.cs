// A stand-in for the loader's own Harmony extension, which can't be had here; the patching itself is
// Lib.Harmony's. It sits in the loader's namespace, which the plug-in imports.
using HarmonyLib;

namespace BepInEx;

public static class HarmonyPatchAllExtension
{
    /// <summary>Applies the patches that one annotated class declares.</summary>
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
}
