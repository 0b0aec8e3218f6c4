/*
 * Runs when BepInEx wakes the plug-in. Awake binds every setting under the SCP-939 section into
 * static entries for the rest of the mod, then applies all Harmony patches in the assembly,
 * including the EnemyDirector.Awake postfix nested below. Each frame, Update ticks the mimic code,
 * and every director that wakes is handed to Builder939.BuildAndRegister.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace SCP939
{
    /// <summary>
    /// The plug-in's start: binds the config, keeps the log, and builds 939 when the level's enemy
    /// director wakes.
    /// </summary>
    [BepInPlugin(Guid, "SCP-939", "1.0.0")]
    [BepInDependency(REPOLib.MyPluginInfo.PLUGIN_GUID)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "scp939";
        internal static ManualLogSource Log;

        public static ConfigEntry<float> HearingRange, Height, Rarity, RunSpeed, LungeRange, LungeSpeed, LureChance, CloudChance;
        public static ConfigEntry<int> Health, Difficulty, LungeDamage, ClawDamage;
        public static ConfigEntry<bool> LungeKills, Mimic;

        private void Awake()
        {
            Log = Logger;
            HearingRange = Config.Bind("SCP-939", "HearingRange", 2.5f, "How far he hears; 2.5 is normal.");
            Health = Config.Bind("SCP-939", "Health", 200, "His health.");
            Height = Config.Bind("SCP-939", "Height", 1.2f, "His height in metres.");
            Difficulty = Config.Bind("SCP-939", "Difficulty", 2, "The spawn tier, 1 to 3.");
            Rarity = Config.Bind("SCP-939", "Rarity", 1f, "The spawn chance of his setup.");
            RunSpeed = Config.Bind("SCP-939", "RunSpeed", 5f, "His running speed.");
            LungeRange = Config.Bind("SCP-939", "LungeRange", 10f, "The furthest he lunges, in metres.");
            LungeSpeed = Config.Bind("SCP-939", "LungeSpeed", 16f, "His speed in a lunge.");
            LungeDamage = Config.Bind("SCP-939", "LungeDamage", 50, "The damage of a lunge.");
            ClawDamage = Config.Bind("SCP-939", "ClawDamage", 30, "The damage of a claw.");
            LungeKills = Config.Bind("SCP-939", "LungeKills", true, "A lunge kills outright.");
            Mimic = Config.Bind("SCP-939", "Mimic", true, "He mimics voices he heard.");
            LureChance = Config.Bind("SCP-939", "LureChance", 0.35f, "The chance, 0 to 1, that he lures after a search.");
            CloudChance = Config.Bind("SCP-939", "CloudChance", 0.25f, "The chance, 0 to 1, that he releases his cloud after a search.");
            // PatchAll scans every type in the assembly for HarmonyPatch attributes, so the
            // private nested DirectorAwake is found and applied too.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        }

        /// <summary>
        /// The full name is needed because the config field Mimic hides the Mimic type inside this
        /// class.
        /// </summary>
        private void Update() => SCP939.Mimic.Tick();

        // Builds and registers 939 as the director wakes; a throw reaches the game like any error in Awake.
        [HarmonyPatch(typeof(EnemyDirector), "Awake")]
        private static class DirectorAwake
        {
            /// <summary>
            /// Harmony passes the waking director as __instance and runs this after the original
            /// Awake, once for every EnemyDirector that wakes.
            /// </summary>
            private static void Postfix(EnemyDirector __instance) => Builder939.BuildAndRegister(__instance);
        }
    }
}
