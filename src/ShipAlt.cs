using UnityEngine;

namespace LockedCargo
{
    /// <summary>
    /// Alt-Use actions on a ship, in the manner of the vanilla Guard Stone: claim an unowned
    /// ship, toggle the lock as owner or admin, and add or remove yourself from the permitted
    /// list while the ship is unlocked.
    /// </summary>
    internal static class ShipAlt
    {
        /// <summary>
        /// Runs on the local client only: every change goes out as an RPC, and the ZDO owner checks
        /// it again before writing.
        /// </summary>
        internal static void Handle(Ship ship, Player player, Vector3 position)
        {
            long playerID = player.GetPlayerID();
            long owner = ShipLock.GetOwner(ship);
            // Read before the toggle request is sent, so the message shows the state the player is
            // moving away from.
            bool wasLocked = ShipLock.IsLocked(ship);

            // Neither owner nor admin, and no build rights at this spot: explain.
            if (!((owner != 0L && (playerID == owner || ShipLock.LocalAdminBypass())) ||
                  PrivateArea.CheckAccess(position)))
            {
                // Reuses the vanilla "private zone" token, which the game already translates.
                player.Message(MessageHud.MessageType.Center, Texts.GamePrivateZone);
                return;
            }

            // The first claim needs build rights here, since an unowned ship has no owner to pass
            // the check above.
            if (owner == 0L)
            {
                ShipLock.RequestClaim(ship, player);
                player.Message(MessageHud.MessageType.Center, Texts.MsgClaimed);
                return;
            }

            // The admin branch also covers the owner, so an owner on a ship they built never
            // reaches the permitted-list toggle.
            if (playerID == owner || ShipLock.LocalAdminBypass())
            {
                ShipLock.RequestToggleLock(ship, player);
                player.Message(MessageHud.MessageType.Center,
                    wasLocked ? Texts.MsgUnlocked : Texts.MsgLocked);
                return;
            }

            if (wasLocked)
            {
                // "Only the owner" message plus the guard stone flash.
                ShipLock.Deny(ship, position, Texts.MsgOnlyOwner);
                return;
            }

            // Read before the RPC so the message matches the toggle's effect; the shown state
            // changes only once the ZDO syncs back.
            bool wasPermitted = ShipLock.IsPermitted(ship, playerID);
            ShipLock.RequestTogglePermitted(ship, player);
            player.Message(MessageHud.MessageType.Center,
                wasPermitted ? Texts.MsgRemoved : Texts.MsgAdded);
        }
    }
}
