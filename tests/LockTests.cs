/*
 * These tests drive the ship lock through a Session that replays text commands and returns what
 * they print, then read the ship's state through ShipLock's static queries. Each test starts from
 * a fresh Session, and later commands act on the ship left by earlier ones. The assertions tie
 * players to ids: Alice is 101, Bob is 102 and Carol is 103. Two tests call ZNetView.HandleRPC
 * directly with a chosen sending session, to show that the sender's player decides the outcome,
 * not the id in the arguments.
 */
using LockedCargo.Example;
using Xunit;

namespace LockedCargo.Tests
{
    // Lock, claim and the ship's list by Alt-Use, and the RPCs behind them.
    public class LockTests
    {
        [Fact]
        public void Build_LocksTheShipForItsBuilder()
        {
            using Session session = new Session("as alice", "build");
            Assert.True(ShipLock.IsLocked(session.Ship));
            Assert.Equal(101L, ShipLock.GetOwner(session.Ship));
            Assert.Equal("Alice", ShipLock.GetOwnerName(session.Ship));
        }

        [Fact]
        public void AltUse_ClaimsAnUnownedShip_ButNotInsideAForeignWard()
        {
            using Session session = new Session("as bob", "spawn");
            Assert.Contains("You claimed this ship. It is now locked.", session.Run("alt helm"));
            Assert.Equal(102L, ShipLock.GetOwner(session.Ship));
            Assert.True(ShipLock.IsLocked(session.Ship));

            // A new spawn leaves the ship unowned again. Bob's claim inside Alice's ward is
            // refused with the ward's flash and message, so the owner stays 0.
            string output = session.Run("spawn", "ward alice", "alt chest");
            Session.InOrder(output, "vfx_guardstone_flash", "$msg_privatezone");
            Assert.Equal(0L, ShipLock.GetOwner(session.Ship));
        }

        [Fact]
        public void AltUse_OwnerTogglesTheLock()
        {
            using Session session = new Session("as alice", "build");
            Assert.Contains("Ship unlocked", session.Run("alt helm"));
            Assert.False(ShipLock.IsLocked(session.Ship));
            Assert.Contains("Ship locked", session.Run("alt chest"));
            Assert.True(ShipLock.IsLocked(session.Ship));
        }

        [Fact]
        public void AltUse_OthersJoinOrLeaveTheListOnlyWhileUnlocked()
        {
            using Session session = new Session("as alice", "build", "as bob");
            // The ship is locked and Bob is not the owner, so Alt-Use only refuses and does not
            // add him to the list.
            Session.InOrder(session.Run("alt chest"), "Only the owner can unlock this ship", "vfx_guardstone_flash");
            Assert.False(ShipLock.IsPermitted(session.Ship, 102L));

            // Alice unlocks first, because others can join or leave the list only while the ship
            // is unlocked.
            session.Run("as alice", "alt helm", "as bob");
            Assert.Contains("You can now use this ship when it is locked", session.Run("alt chest"));
            Assert.True(ShipLock.IsPermitted(session.Ship, 102L));
            Assert.Contains("You can no longer use this ship when it is locked", session.Run("alt chest"));
            Assert.False(ShipLock.IsPermitted(session.Ship, 102L));
        }

        [Fact]
        public void ToggleRequest_IsJudgedByThePlayerOfTheSendingSession()
        {
            using Session session = new Session("as alice", "build", "as bob");
            // Bob's request is refused because his session belongs to player 102, not the owner.
            Assert.Contains("Refused lock toggle on Karve 1 from player 102", session.Run("from bob lock"));

            // Bob's session asks under Alice's id.
            session.Ship.GetComponent<ZNetView>().HandleRPC(session.World.SessionOf("bob"), ShipLock.RpcToggleLock, 101L, "Alice");
            // The arguments carry Alice's id and name, but the request comes from Bob's session,
            // so the lock stays on.
            Assert.True(ShipLock.IsLocked(session.Ship));

            session.Run("from alice lock");
            Assert.False(ShipLock.IsLocked(session.Ship));
        }

        [Fact]
        public void OwnerName_IsRecordedWhenMissing()
        {
            using Session session = new Session("as alice", "spawn");
            // Setting the creator directly gives the ship an owner with no recorded name, which
            // hover shows as unknown. Bob's later use records his own name because he is that
            // owner.
            session.Ship.GetComponent<Piece>().SetCreator(102L);
            Assert.Contains("Unknown owner", session.Run("hover chest"));

            session.Run("as bob", "use chest");
            Assert.Equal("Bob", ShipLock.GetOwnerName(session.Ship));
        }

        [Fact]
        public void HasAccess_LockedShipLetsInOwnerListedAndAdminOnly()
        {
            using Session session = new Session("as alice", "build", "alt helm", "as bob", "alt chest", "as alice", "alt helm");
            Ship ship = session.Ship;
            Assert.True(ShipLock.HasAccess(ship, 101L, false));
            Assert.True(ShipLock.HasAccess(ship, 102L, false));
            Assert.True(ShipLock.HasAccess(ship, 103L, true));
            Assert.False(ShipLock.HasAccess(ship, 103L, false));
            Assert.False(ShipLock.HasAccess(ship, 0L, false));

            // Once unlocked, the ship lets anyone in, even id 0.
            session.Run("alt helm");
            Assert.True(ShipLock.HasAccess(ship, 0L, false));
        }

        [Fact]
        public void HasShipPrecedence_GoesToOwnerListedAndAdmin_LockedOrNot()
        {
            using Session session = new Session("as alice", "spawn");
            // A freshly spawned ship has no owner, so only the admin flag gives precedence.
            Assert.False(ShipLock.HasShipPrecedence(session.Ship, 101L, false));
            Assert.True(ShipLock.HasShipPrecedence(session.Ship, 101L, true));

            // The first Alt-Use claims and locks the ship, the second unlocks it, and then Bob
            // joins the list.
            session.Run("alt chest", "alt chest", "as bob", "alt chest");
            Assert.False(ShipLock.IsLocked(session.Ship));
            Assert.True(ShipLock.HasShipPrecedence(session.Ship, 101L, false));
            Assert.True(ShipLock.HasShipPrecedence(session.Ship, 102L, false));
            Assert.False(ShipLock.HasShipPrecedence(session.Ship, 103L, false));
            // Id 0 gets no precedence even with the admin flag.
            Assert.False(ShipLock.HasShipPrecedence(session.Ship, 0L, true));
        }

        [Fact]
        public void GetPermitted_AfterTheListShrinks_ShowsNoStaleEntry()
        {
            using Session session = new Session("as alice", "build", "alt helm", "as bob", "alt chest");
            // Carol, an admin, would toggle the lock with Alt-Use: her session asks for the list instead.
            session.Ship.GetComponent<ZNetView>().HandleRPC(session.World.SessionOf("carol"), ShipLock.RpcTogglePermitted, 103L, "Carol");
            // Bob leaves, shrinking the list from two entries to one.
            session.Run("alt chest");
            Assert.Equal(new[] { 103L }, ShipLock.GetPermitted(session.Ship).ConvertAll(entry => entry.Key));
            ZDO zdo = session.Ship.GetComponent<ZNetView>().GetZDO();
            // After the shrink, the slot past the last remaining entry is cleared to 0, so it
            // holds no stale id.
            Assert.Equal(0L, zdo.GetLong(ShipLock.KeyPermittedIdPrefix + 1));
        }
    }
}
