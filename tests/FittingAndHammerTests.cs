/*
 * Checks the ship's other fittings, item use on them, and hammer work against a locked ship.
 * Player_Interact_ShipLock.DeniedShipInteractable picks which parts the lock refuses: the bed is
 * denied, and seats, ladders, the helm and the chest are left to their own checks. Remote removal
 * is judged on the owner side by its sender. Only the server's id, or a sender that passes,
 * removes the ship.
 */
using LockedCargo.Patches;
using UnityEngine;
using Xunit;

namespace LockedCargo.Tests
{
    // The other fittings, items and the hammer on a locked ship.
    public class FittingAndHammerTests
    {
        [Fact]
        public void DeniedPlayer_IsRefusedOtherFittings_LaddersStayFree()
        {
            using Session session = new Session("as alice", "build", "as bob");
            string bed = session.Run("use bed");
            // The refusal shows the no-access message and then the flash, and no use is logged.
            Session.InOrder(bed, "$piece_noaccess", "vfx_guardstone_flash");
            Assert.DoesNotContain("[use]", bed);
            Assert.Contains("[use] Bob uses Ladder", session.Run("use ladder"));
            Assert.Contains("[use] Alice uses Bed", session.Run("as alice", "use bed"));
        }

        [Fact]
        public void DeniedShipInteractable_LeavesSeatsLaddersHelmAndChestToTheirOwnChecks()
        {
            using Session session = new Session("as alice", "build", "as bob");
            // A Chair parented under the ship hull, so that seats are covered along with the
            // session's parts.
            GameObject seat = new GameObject("Seat");
            seat.transform.parent = session.Ship.transform;
            seat.AddComponent<Chair>();

            // The bed is denied, and the ship found for it is the session's ship.
            Assert.True(Player_Interact_ShipLock.DeniedShipInteractable(session.World.Part("bed"), out Ship ship));
            Assert.Same(session.Ship, ship);
            foreach (GameObject free in new[] { seat, session.World.Part("ladder"), session.World.Part("helm"), session.World.Part("chest") })
            {
                Assert.False(Player_Interact_ShipLock.DeniedShipInteractable(free, out _));
            }
        }

        [Fact]
        public void ItemOnADeniedFitting_NeverReachesIt()
        {
            using Session session = new Session("as alice", "build", "as bob");
            string item = session.Run("item bed");
            // The item use never reaches the bed, so Bob sees neither the use nor the no-access
            // message. His hover stays on the bed.
            Assert.Contains("[item] Bob has nothing to use Resin on", item);
            Assert.DoesNotContain("$piece_noaccess", item);
            Assert.Same(session.World.Part("bed"), session.World.Local.m_hovering);

            ItemDrop.ItemData resin = new ItemDrop.ItemData { m_name = "Resin" };
            // Calling the item use directly on the bed returns false and shows the no-access
            // message.
            Assert.False(session.World.Local.TryUseItemOnInteractable(resin, session.World.Part("bed"), false));
            Assert.Contains("$piece_noaccess", session.Output);
            Assert.Contains("[use] Alice uses Resin on Bed", session.Run("as alice", "item bed"));
        }

        [Fact]
        public void Hammer_IsRefusedToADeniedPlayer_TheOwnerRemovesTheShip()
        {
            using Session session = new Session("as alice", "build", "as bob");
            // Remove and repair are each refused with the ward mod's message, once apiece, and no
            // piece action is logged.
            string refused = session.Run("remove", "repair");
            Assert.Equal(2, Session.Count(refused, "$msg_privatezone"));
            Assert.DoesNotContain("[piece]", refused);

            Assert.Contains("[piece] Karve 1 repaired", session.Run("as alice", "repair"));
            // The owner's removal logs the piece removal before the ship is gone.
            Session.InOrder(session.Run("remove"), "[piece] Karve 1 removed", "[ship] gone");
        }

        [Fact]
        public void RemoteRemove_IsJudgedOnTheOwnerSide()
        {
            using Session session = new Session("as alice", "build", "as bob");
            Assert.Contains("Refused removal of locked Karve 1 by player 102", session.Run("from bob remove"));

            ZNetView view = session.Ship.GetComponent<ZNetView>();
            // Sender 9999 matches no peer, so the ship survives and the refusal is logged.
            view.HandleRPC(9999L, "RPC_Remove");
            Assert.True(session.Ship);
            Assert.Contains("Remove request for locked Karve 1 from unknown sender 9999; refused", session.Output);

            // The server's id passes, and the destroyed ship then reads false.
            view.HandleRPC(Example.World.ServerUid, "RPC_Remove");
            Assert.False(session.Ship);
        }
    }
}
