/*
 * Checks that loading the plug-in takes effect and that disposing the session undoes it. Inside a
 * session, the locked message is translated, a new ship is locked and the config file holds the
 * admin bypass default. After disposal, no Harmony patch owned by the plug-in's id remains.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

namespace LockedCargo.Tests
{
    public class LoadTests
    {
        [Fact]
        public void Awake_RegistersWordsSettingAndPatches_OnDestroyRemovesThem()
        {
            string output;
            using (Session session = new Session("as alice", "build"))
            {
                output = session.Run("hover chest");
                Assert.Equal("Ship locked", Localization.instance.Localize(Texts.MsgLocked));
                Assert.True(ShipLock.IsLocked(session.Ship));
                Assert.Contains("Admins bypass ship locks = true",
                    File.ReadAllText(Path.Combine("BepInEx", "config", LockedCargoPlugin.PluginGuid + ".cfg")));
            }

            // The hover text was captured inside the session. Only the patch check needs the
            // session to be disposed.
            Session.InOrder(output, "Ship: locked");
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(),
                method => Harmony.GetPatchInfo(method).Owners.Contains(LockedCargoPlugin.PluginGuid));
        }
    }
}
