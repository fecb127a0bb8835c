/*
 * Checks each denial on a locked ship, and each way to pass one. Alice owns the ship, Carol gets
 * through, and Bob gets through only after being listed or after the ship is unlocked. Each
 * session runs commands in order and returns the captured output. Session.InOrder checks that its
 * fragments appear in the given order, and Session.Count counts how often a fragment appears.
 */
using Xunit;

namespace LockedCargo.Tests
{
    // The chest, helm and hover of a locked ship.
    public class ChestAndHelmTests
    {
        [Fact]
        public void LockedChest_OpensForOwnerListedAndAdmin_NotForOthers()
        {
            using Session session = new Session("as alice", "build");
            Assert.Contains("[chest] Alice opens Chest", session.Run("use chest"));
            Assert.Contains("[chest] Carol opens Chest", session.Run("as carol", "use chest"));

            string bob = session.Run("as bob", "use chest");
            Session.InOrder(bob, "$piece_noaccess", "vfx_guardstone_flash");
            Assert.DoesNotContain("opens", bob);

            // Alice unlocks the ship, Bob's alt-use on the unlocked chest puts him on the list,
            // and Alice locks it again. Being listed now lets Bob open the locked chest.
            session.Run("from alice lock", "alt chest", "from alice lock");
            Assert.Contains("[chest] Bob opens Chest", session.Run("use chest"));
        }

        [Fact]
        public void Deny_FlashesAtMostOnceASecondForEachShip()
        {
            using Session session = new Session("as alice", "build", "as bob");
            string output = session.Run("use chest", "use chest", "use helm");
            // Each of the three refusals shows the no-access message. The chest and the helm share
            // one ship's limit, so only the first refusal flashes.
            Assert.Equal(3, Session.Count(output, "$piece_noaccess"));
            Assert.Equal(1, Session.Count(output, "vfx_guardstone_flash"));

            // A new build gives a new ship, and its first refusal flashes again.
            Assert.Contains("vfx_guardstone_flash", session.Run("as alice", "build", "as bob", "use chest"));
        }

        [Fact]
        public void RemoteOpen_IsRefusedByCheckAccess()
        {
            using Session session = new Session("as alice", "build", "as bob");
            // Session 2002 is Bob's peer. The reply is False while the ship is locked and True
            // after Alice's toggle unlocks it.
            Assert.Contains("OpenRespons(False) sent to session 2002", session.Run("from bob open"));
            Assert.Contains("OpenRespons(True) sent to session 2002", session.Run("from alice lock", "from bob open"));
        }

        [Fact]
        public void Helm_IsRefusedLocallyAndOnTheOwnerSide()
        {
            using Session session = new Session("as alice", "build", "as bob");
            string local = session.Run("use helm");
            Assert.Contains("$piece_noaccess", local);
            Assert.DoesNotContain("takes the helm", local);

            // The refusal is logged for player 102 (Bob) before the False reply goes to his
            // session.
            Session.InOrder(session.Run("from bob helm"),
                "Refused helm of locked Karve 1 to player 102", "RequestRespons(False) sent to session 2002");
        }

        [Fact]
        public void DeniedPlayerAtTheHelm_IsReleasedWhenSteering()
        {
            using Session session = new Session("as alice", "build", "from alice lock", "as bob");
            Assert.Contains("[helm] Bob takes the helm of Karve 1", session.Run("use helm"));
            // Bob took the helm while the ship was unlocked. Alice's relock takes his access, and
            // his next steer releases him and then shows no-access, leaving him with no doodad
            // controller.
            Session.InOrder(session.Run("from alice lock", "steer"), "[helm] Bob leaves the helm", "$piece_noaccess");
            Assert.Null(session.World.Local.GetDoodadController());

            Assert.Contains("[helm] Alice steers Karve 1", session.Run("as alice", "use helm", "steer"));
        }

        [Fact]
        public void OpenChest_ClosesOnTheFrameAfterAccessIsLost()
        {
            using Session session = new Session("as alice", "build", "from alice lock", "as bob", "use chest");
            // The ship starts unlocked with Bob's chest open. Alice's toggle locks it again, and
            // Bob's open chest closes.
            Assert.Contains("[chest] Chest closed", session.Run("from alice lock"));
            // This toggle unlocks the ship, so Alice keeps access and her open chest stays open.
            Assert.DoesNotContain("closed", session.Run("as alice", "use chest", "from alice lock"));
        }

        [Fact]
        public void Hover_ShowsStateOwnerActionAndList_ADeniedPlayerSeesNoAccess()
        {
            using Session session = new Session("as alice", "build", "as bob");
            string denied = session.Run("hover chest");
            // A denied player sees the state and owner but no alt-use key hint.
            Assert.Contains("[hover] Chest | $piece_noaccess | Ship: locked | $piece_guardstone_owner: Alice", denied);
            Assert.DoesNotContain("$KEY_AltPlace", denied);

            // After the unlock, Bob sees the open action. After his alt-use, the owner, the remove
            // line and Bob as an additional player follow in that order.
            Session.InOrder(session.Run("from alice lock", "alt chest", "hover chest"), "Chest | [$KEY_Use] Open",
                "Ship: unlocked", "$piece_guardstone_owner: Alice", "$piece_guardstone_remove", "$piece_guardstone_additional: Bob");
            // The owner's helm hover offers "Lock ship" and lists Bob.
            Session.InOrder(session.Run("as alice", "hover helm"), "Helm", "Ship: unlocked", "Lock ship", "Bob");
        }
    }
}
