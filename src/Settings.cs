/*
 * Holds the single config entry, the admin bypass switch, bound into the plugin's config file
 * under the General section and defaulting to on.
 */
using BepInEx.Configuration;
using Jotunn.Extensions;

namespace LockedCargo
{
    internal static class Settings
    {
        internal const string SectionGeneral = "1 - General";

        internal const string KeyAdminBypass = "Admins bypass ship locks";
        internal const string DescAdminBypass = "When on, server admins (and the host of a locally hosted game) can use, lock and unlock every ship. Turn off to test the lock as a normal player: admins then need to be the owner or on the ship's list, like everyone else.";

        internal static ConfigEntry<bool> AdminBypass;

        internal static void Bind(ConfigFile config)
        {
            // Jotunn's synced flag makes clients follow the server's value. Before Bind runs,
            // ShipLock treats the null entry as bypass enabled.
            AdminBypass = config.BindConfig(SectionGeneral, KeyAdminBypass, true,
                DescAdminBypass, synced: true);
        }
    }
}
