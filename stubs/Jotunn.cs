// Stand-in for Jotunn (the mod library): its plug-in id, the network compatibility attribute, the
// localization manager that puts a mod's words into the game's Localization, and BindConfig, which binds
// through the plug-in's ConfigFile (no peer connects here to sync a setting with).
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Entities;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }

    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        // Words for the language the game shows go into its Localization.
        public void AddTranslation(ref string language, Dictionary<string, string> localization)
        {
            if (language != Localization.instance.GetSelectedLanguage()) return;
            foreach (KeyValuePair<string, string> word in localization)
            {
                Localization.instance.AddWord(word.Key, word.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly CustomLocalization m_localization = new CustomLocalization();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        public CustomLocalization GetLocalization() => m_localization;
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true)
        {
            return config.Bind(section, key, defaultValue, description);
        }
    }
}
