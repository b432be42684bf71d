using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyX = HarmonyLib.Harmony;

namespace UniversalCooldownUI;

// The start: BepInEx creates the plug-in and calls Load once the game's assemblies are up.
[BepInPlugin("UniversalCooldownUI", "UniversalCooldownUI", "1.0.0")]
public class Plugin : BasePlugin
{
    internal static ManualLogSource L;
    internal static ConfigEntry<bool> BloodTab;
    internal static ConfigEntry<int> PollSeconds;

    // The server's scaling values, as R|rates last reported them.
    internal static float ServerSpell = 1f;
    internal static float ServerWeapon = 1f;
    internal static float ServerUltimate = 1f;

    // The server mod writes its universalcooldown_buffs files into BepInEx's config folder.
    internal static string SyncDirectory()
    {
        return Paths.ConfigPath;
    }

    public override void Load()
    {
        L = Log;
        BloodTab = Config.Bind("UI", "BloodTab", true, "Add the Blood tab to the character menu");
        var language = Config.Bind("UI", "Language", "auto", "en, ru or auto (follows the game's UI culture)");
        PollSeconds = Config.Bind("Sync", "PollSeconds", 20, "Seconds between chat requests for server data (5-300, 0 turns polling off)");
        Localization.Init(language.Value);
        var harmony = new HarmonyX("UniversalCooldownUI");
        ChatSync.Install(harmony);
        GameHooks.Install(harmony);
        L.LogInfo("[Plugin] loaded (language " + Localization.Current + ")");
    }
}
