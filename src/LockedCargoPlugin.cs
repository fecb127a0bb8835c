/*
 * Boots the mod under BepInEx. On Awake it exposes the logger, binds the synced admin-bypass
 * setting and registers the English texts. It then applies every attributed Harmony patch in this
 * assembly, followed by two compatibility patch sets. OnDestroy removes all patches registered
 * under the same id.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Utils;

namespace LockedCargo
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("shudnal.ProtectiveWards", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.MultiUserChest", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.maxsch.valheim.ItemHopper", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("aedenthorn.CraftFromContainers", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("dev.trentini.gorilachestmod", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("adrian.valheim.vikingsvillage", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class LockedCargoPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "evvetia.homebrew.lockedcargo";
        public const string PluginName = "Locked Cargo";
        public const string PluginVersion = "0.3.1";

        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            // Static so the static patch and lock classes can log through it. It stays null until
            // Awake runs.
            Log = Logger;

            Settings.Bind(Config);
            Texts.Register();

            // The plugin GUID doubles as the Harmony id, which OnDestroy hands to UnpatchAll so
            // only these patches are removed.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(LockedCargoPlugin).Assembly);
            Compat.IndirectAccessCompat.Apply(_harmony);
            Compat.WardPrecedenceCompat.Apply(_harmony);

            Log.LogInfo($"{PluginName} {PluginVersion} loaded");
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
        }
    }
}
