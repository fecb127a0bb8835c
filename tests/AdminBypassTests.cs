/*
 * Checks the admin bypass setting from start to finish. It first deletes the config so the first
 * session writes the defaults. With the default, Carol, who is not on Alice's list, can open the
 * locked chest, sees "Unlock ship" and can unlock it, and her remote lock toggle (sent while Bob
 * is the local player) goes through. After the setting is set to false in the file, each of those
 * steps is refused, as it would be for any other player.
 */
using System.IO;
using Xunit;

namespace LockedCargo.Tests
{
    public class AdminBypassTests
    {
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", LockedCargoPlugin.PluginGuid + ".cfg");

        [Fact]
        public void AdminBypass_OnLetsAnAdminPassLocalOrRemote_OffMakesThemAPlayer()
        {
            // With no config file, the first session writes the default file, which the edit below
            // then reads and rewrites.
            if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
            using (Session session = new Session("as alice", "build", "as carol"))
            {
                Assert.Contains("Unlock ship", session.Run("hover chest"));
                Assert.Contains("[chest] Carol opens Chest", session.Run("use chest"));
                Assert.Contains("Ship unlocked", session.Run("alt chest"));
                Assert.Contains("[ship] Karve 1 is locked", session.Run("as bob", "from carol lock"));
            }

            // The replaced text matches the end of the "Admins bypass ship locks = true" line that
            // LoadTests expects. The file has to exist by now, or ReadAllText throws.
            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("ship locks = true", "ship locks = false"));
            try
            {
                using Session session = new Session("as alice", "build", "as carol");
                Assert.Contains("$piece_noaccess", session.Run("hover chest"));
                Assert.DoesNotContain("opens", session.Run("use chest"));
                Assert.Contains("Only the owner can unlock this ship", session.Run("alt chest"));
                // The owner side logs the refusal for player 103 first, and the ship still reports
                // itself locked afterwards.
                Session.InOrder(session.Run("as bob", "from carol lock"), "Refused lock toggle on Karve 1 from player 103", "is locked");
            }
            finally
            {
                // Deleting the edited file means later sessions start from the default again.
                File.Delete(ConfigPath);
            }
        }
    }
}
