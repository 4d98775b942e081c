// Stand-ins for the other mods that the four plug-ins meet in the game (OpenKeep, BlueprintShelf,
// MonsterDB, BloodMoon and one more mod patching ConnectPanel), which are not to be had here. Each
// is a plug-in that patches the stand-in game the way the real one does.
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace OpenKeep
{
    [BepInPlugin("openkeep.mod", "OpenKeep", "1.0.0")]
    public class OpenKeepPlugin : BaseUnityPlugin
    {
        private void Awake() { new Harmony("openkeep.mod").CreateClassProcessor(typeof(Blueprints.BlueprintRenameKeyPatch)).Patch(); }
    }
}

namespace OpenKeep.Blueprints
{
    /// <summary>Broken against this version of the game: the field it reads is gone, so it throws
    /// on every frame.</summary>
    [HarmonyPatch(typeof(ConnectPanel), "Update")]
    public static class BlueprintRenameKeyPatch
    {
        private static void Postfix(ConnectPanel __instance) =>
            AccessTools.Field(typeof(ConnectPanel), "m_blueprintName").GetValue(__instance);
    }
}

namespace BlueprintShelf
{
    [BepInPlugin("blueprintshelf.mod", "BlueprintShelf", "1.0.0")]
    public class ShelfPlugin : BaseUnityPlugin
    {
        private void Awake() { new Harmony("blueprintshelf.mod").CreateClassProcessor(typeof(ShelfHooks)).Patch(); }
    }

    /// <summary>Broken in the same way: the panel it looks for is gone.</summary>
    [HarmonyPatch(typeof(ConnectPanel), "Update")]
    public static class ShelfHooks
    {
        private static void Postfix(ConnectPanel __instance) =>
            __instance.transform.Find("BlueprintShelfPanel").gameObject.SetActive(true);
    }
}

namespace ServerClock
{
    /// <summary>A healthy mod: it counts the panel's updates.</summary>
    [BepInPlugin("serverclock.mod", "ServerClock", "1.0.0")]
    public class ClockPlugin : BaseUnityPlugin
    {
        public static int Ticks;
        private void Awake() { new Harmony("serverclock.mod").CreateClassProcessor(typeof(ClockHooks)).Patch(); }
    }

    [HarmonyPatch(typeof(ConnectPanel), "Update")]
    public static class ClockHooks
    {
        private static void Postfix() { ClockPlugin.Ticks++; }
    }
}

namespace MonsterDB
{
    [BepInPlugin("monsterdb.mod", "MonsterDB", "1.0.0")]
    public class MonsterDBPlugin : BaseUnityPlugin
    {
        private void Awake() { new Harmony("monsterdb.mod").CreateClassProcessor(typeof(Character_GetHoverText_Patch)).Patch(); }
    }

    /// <summary>Writes its own creature text and skips the game's, so the tame note is lost.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
    public static class Character_GetHoverText_Patch
    {
        private static bool Prefix(Character __instance, ref string __result)
        {
            __result = Localization.instance.Localize(__instance.m_name) + " <color=grey>[MonsterDB]</color>";
            return false;
        }
    }
}

namespace BloodMoon
{
    [BepInPlugin("com.burks.bloodmoon", "BloodMoon", "1.0.0")]
    public class BloodMoonPlugin : BaseUnityPlugin { }

    public static class Moon
    {
        /// <summary>Whether a blood moon is up; the host raises and sets it.</summary>
        public static bool Active { get; set; }
    }
}
