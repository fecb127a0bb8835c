/*
 * Checks how the ship lock acts on the other mods' stubs: the hopper, the tracker, the villager
 * and the ward mod. The tests also call LockedCargo.Compat's scopes directly. A locked ship's
 * chest stays out of reach of the hopper, the villager and the tracker (for Bob) until Alice
 * unlocks it. The ward tests show that the lock's scopes widen or narrow ward access only at the
 * scoped point or part, and only while the scope is open.
 */
using LockedCargo.Compat;
using ProtectiveWards;
using UnityEngine;
using ValheimHopper.Logic;
using Xunit;

namespace LockedCargo.Tests
{
    // The other mods that src/Compat patches.
    public class CompatTests
    {
        [Fact]
        public void LockedCargo_IsOutOfReachOfHopperTrackerAndVillager_UntilUnlocked()
        {
            using Session session = new Session("as alice", "build");
            // The compat code reports this patch while the session loads the plug-in.
            Assert.Contains("Compat: patched VikingsVillage.VillagerAI.KilnChest", session.Output);
            Container chest = session.World.Part("chest").GetComponent<Container>();

            Session.InOrder(session.Run("hopper"), "[hopper] sees 0 items", "[hopper] adds nothing");
            ContainerTarget hopper = chest.GetComponent<ContainerTarget>();
            // The hopper stub's AddItem always returns true and its RemoveItem passes straight to
            // the inventory. So both false results come from the lock's patches, and the chest
            // still holds its 3 items.
            Assert.False(hopper.AddItem(new ItemDrop.ItemData { m_name = "Coal" }));
            Assert.False(hopper.RemoveItem(chest.GetInventory().GetAllItems()[0]));
            Assert.Equal(3, chest.GetInventory().GetAllItems().Count);

            // Stocking deposits twice inside its own scope: both miss the locked chest.
            Session.InOrder(session.Run("villager"), "Wood x5 in Shore chest", "Stone x5 in Shore chest",
                "Flint x2 in Shore chest", "kiln chest: Shore chest");
            // The villager stub filters chests only on IsInUse, so once the villager is done the
            // chest must read as free again.
            Assert.False(chest.IsInUse());
            Assert.Contains("usable by Bob: False", session.Run("as bob", "tracker"));
            Assert.Contains("usable by Alice: True", session.Run("as alice", "tracker"));

            // Alice's alt-use unlocks the ship. The hopper then sees the same 3 items, because the
            // earlier Coal was refused, and the villager can use Chest.
            session.Run("alt chest");
            Session.InOrder(session.Run("hopper"), "[hopper] sees 3 items", "[hopper] adds Coal", "[hopper] takes Wood x10");
            Session.InOrder(session.Run("villager"), "Wood x5 in Chest", "Flint x2 in Chest", "kiln chest: Chest");
        }

        [Fact]
        public void Precedence_PassesWardChecksOnTheShip_OthersStayRefused()
        {
            using Session session = new Session("as alice", "build", "alt chest", "ward bob");
            Assert.Contains("[chest] Alice opens Chest", session.Run("use chest"));
            Assert.Contains("[piece] Karve 1 repaired", session.Run("repair"));
            Assert.Contains("[chest] Carol opens Chest", session.Run("as carol", "use chest"));

            // Carol's ward does not let Bob in, so the ward mod's own message refuses him even on
            // the unlocked ship.
            string bob = session.Run("ward carol", "as bob", "use chest");
            Assert.Contains("$msg_privatezone", bob);
            Assert.DoesNotContain("opens", bob);
        }

        [Fact]
        public void HammerScope_ClearsTheWardModOnlyAtTheScopedPoint()
        {
            using Session session = new Session("as alice", "build", "ward bob");
            Vector3 hull = session.Ship.transform.position;
            // One unit to the side of the hull is outside the scoped point. It stays restricted
            // while the scope is open.
            Vector3 beside = hull + new Vector3(1f, 0f, 0f);
            WardPrecedenceScope.Begin(hull);
            try
            {
                Assert.False(BackgroundProtection.IsBuildingRestricted(session.World.Local, hull));
                Assert.True(BackgroundProtection.IsBuildingRestricted(session.World.Local, beside));
            }
            finally
            {
                WardPrecedenceScope.End();
            }
            // After End, the hull point is restricted again.
            Assert.True(BackgroundProtection.IsBuildingRestricted(session.World.Local, hull));
        }

        [Fact]
        public void DeniedShipPart_StaysDeniedInsideAWardThatAllowsThePlayer()
        {
            using Session session = new Session("as alice", "build", "as bob", "ward bob");
            GameObject bed = session.World.Part("bed");
            // Bob is local and inside his own ward, so the ward alone grants access to the bed's
            // point.
            Assert.True(PrivateArea.CheckAccess(bed.transform.position, 0f, false));

            ShipPartScope.Begin(bed);
            try
            {
                // With the locked ship's bed in scope, the same check fails for Bob despite his
                // ward.
                Assert.False(PrivateArea.CheckAccess(bed.transform.position, 0f, false));
            }
            finally
            {
                ShipPartScope.End();
            }
        }
    }
}
