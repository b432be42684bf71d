using System.Reflection;
using ProjectM.UI;
using Unity.Entities;
using HarmonyX = HarmonyLib.Harmony;

namespace UniversalCooldownUI;

// Joins the plug-in to the game: the character menu hands itself to BuffsTab when it comes up,
// and a client system's per-frame update drives BuffsTab.Tick.
internal static class GameHooks
{
    private static InventorySubMenu _menu;
    private static World _world;

    /// <summary>
    /// Like ChatSync.Install: a missing target only logs, and the other hook still goes in.
    /// </summary>
    internal static void Install(HarmonyX harmony)
    {
        Patch(harmony, "ProjectM.UI.InventorySubMenu", "OnEnable", nameof(OnMenuEnabled));
        Patch(harmony, "ProjectM.UI.ClientUISystem", "OnUpdate", nameof(AfterUpdate));
    }

    private static void Patch(HarmonyX harmony, string typeName, string methodName, string postfix)
    {
        try
        {
            var type = HarmonyLib.AccessTools.TypeByName(typeName);
            var target = type == null ? null : HarmonyLib.AccessTools.Method(type, methodName);
            if (target == null)
            {
                Plugin.L.LogWarning("[Hooks] " + typeName + "." + methodName + " not found - hook skipped");
                return;
            }
            harmony.Patch(target, postfix: new HarmonyLib.HarmonyMethod(typeof(GameHooks).GetMethod(postfix,
                BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.L.LogInfo("[Hooks] " + typeName + "." + methodName + " hooked");
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[Hooks] " + typeName + "." + methodName + ": " + e.Message);
        }
    }

    // The first menu is bound; another instance (the old one torn down or replaced) is rebound.
    private static void OnMenuEnabled(InventorySubMenu __instance)
    {
        try
        {
            if (ReferenceEquals(_menu, null))
            {
                BuffsTab.Bind(__instance);
            }
            else if (!ReferenceEquals(_menu, __instance))
            {
                BuffsTab.Rebind(__instance);
            }
            _menu = __instance;
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[Hooks] menu: " + e.Message);
        }
    }

    // A World other than last frame's is a new session, so ChatSync finds its entities again.
    private static void AfterUpdate(SystemBase __instance)
    {
        try
        {
            var world = __instance.World;
            if (world != _world)
            {
                _world = world;
                ChatSync.ResetSession();
            }
            BuffsTab.Tick(world);
        }
        catch (System.Exception e)
        {
            Plugin.L.LogWarning("[Hooks] frame: " + e.Message);
        }
    }
}
