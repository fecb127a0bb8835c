using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Text;
using static Localization;

namespace LockedCargo
{
    internal static class Texts
    {
        internal const string GameNoAccess = "$piece_noaccess";
        internal const string GamePrivateZone = "$msg_privatezone";

        // Reused vanilla guard stone texts: tokens the game already translates.
        internal const string GameOwner = "$piece_guardstone_owner";
        internal const string GameAddMe = "$piece_guardstone_add"; // Add me
        internal const string GameRemoveMe = "$piece_guardstone_remove"; // Remove me
        internal const string GamePermittedList = "$piece_guardstone_additional"; // Additional permitted players

        internal const string StatusLocked = "$lockedcargo_status_locked"; // Ship: locked
        internal const string StatusUnlocked = "$lockedcargo_status_unlocked"; // Ship: unlocked
        internal const string UnknownOwner = "$lockedcargo_unknownowner";
        internal const string NoOwner = "$lockedcargo_noowner";

        internal const string ActionLock = "$lockedcargo_lock";
        internal const string ActionUnlock = "$lockedcargo_unlock";
        internal const string ActionClaim = "$lockedcargo_claim";

        internal const string MsgLocked = "$lockedcargo_msg_locked"; // Ship locked
        internal const string MsgUnlocked = "$lockedcargo_msg_unlocked"; // Ship unlocked
        internal const string MsgClaimed = "$lockedcargo_msg_claimed"; // You claimed this ship...
        internal const string MsgOnlyOwner = "$lockedcargo_msg_onlyowner"; // Only the owner can unlock this ship
        internal const string MsgAdded = "$lockedcargo_msg_added"; // You can now use this ship when it is locked
        internal const string MsgRemoved = "$lockedcargo_msg_removed"; // You can no longer use this ship when it is locked

        internal static void Register()
        {
            CustomLocalization localization = LocalizationManager.Instance.GetLocalization();
            string language = "English";

            // Only English is registered; other languages fall back to it through the localization
            // manager.
            localization.AddTranslation(ref language, English);
        }

        // Same token the vanilla guard stone uses in its Alt-Use hint, resolved per input device.
        internal static string AltUseHint()
        {
            // Gamepads with the non-classic layout bind Alt-Use differently, so the hint follows
            // the active device.
            return ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use"
                : "$KEY_AltPlace + $KEY_Use";
        }

        // The player's chosen name passes the game's UGC filter.
        internal static string OwnerDisplayName(Ship ship)
        {
            long owner = ShipLock.GetOwner(ship);
            if (owner == 0L) return NoOwner;

            string name = ShipLock.GetOwnerName(ship);
            // Filtered with the owner's id, so the filter can take that player's own content into
            // account.
            return string.IsNullOrEmpty(name) ? UnknownOwner : CensorShittyWords.FilterUGC(name, UGCType.Text, owner);
        }

        // Claim an unowned ship, toggle the lock as owner or admin, and add or remove yourself
        // on an unlocked ship. Null when there is nothing to do, so the caller skips the hint.
        internal static string AltAction(Ship ship)
        {
            long playerID = ShipLock.LocalPlayerID();
            long owner = ShipLock.GetOwner(ship);
            bool locked = ShipLock.IsLocked(ship);

            // Checked first: with no owner, anyone who sees the hint may claim.
            if (owner == 0L) return ActionClaim;

            if (playerID == owner || ShipLock.LocalAdminBypass())
            {
                return locked ? ActionUnlock : ActionLock;
            }

            // Non-owners of a locked ship have nothing to do, so the hint line is dropped.
            if (locked) return null;

            return ShipLock.IsPermitted(ship, playerID) ? GameRemoveMe : GameAddMe;
        }

        // State block for hover texts: lock state, owner, then the Alt-Use action when
        // withAction is set, then the permitted players.
        internal static string StatusLines(Ship ship, bool withAction)
        {
            StringBuilder sb = new StringBuilder(128);
            sb.Append('\n').Append(ShipLock.IsLocked(ship) ? StatusLocked : StatusUnlocked);
            sb.Append('\n').Append(GameOwner).Append(": ").Append(OwnerDisplayName(ship));

            if (withAction)
            {
                string action = AltAction(ship);
                if (action != null)
                {
                    sb.Append("\n[<color=yellow><b>").Append(AltUseHint()).Append("</b></color>] ").Append(action);
                }
            }

            List<KeyValuePair<long, string>> permitted = ShipLock.GetPermitted(ship);
            if (permitted.Count > 0)
            {
                // Every permitted name is filtered against its own player's id.
                sb.Append('\n').Append(GamePermittedList).Append(": ");
                for (int i = 0; i < permitted.Count; i++)
                {
                    if (i > 0) sb.Append(", ");
                    sb.Append(CensorShittyWords.FilterUGC(permitted[i].Value, UGCType.Text, permitted[i].Key));
                }
            }

            return sb.ToString();
        }

        internal static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "lockedcargo_status_locked", "Ship: locked" },
            { "lockedcargo_status_unlocked", "Ship: unlocked" },
            { "lockedcargo_unknownowner", "Unknown owner" },
            { "lockedcargo_noowner", "No owner" },

            { "lockedcargo_lock", "Lock ship" },
            { "lockedcargo_unlock", "Unlock ship" },
            { "lockedcargo_claim", "Claim and lock ship" },

            { "lockedcargo_msg_locked", "Ship locked" },
            { "lockedcargo_msg_unlocked", "Ship unlocked" },
            { "lockedcargo_msg_claimed", "You claimed this ship. It is now locked." },
            { "lockedcargo_msg_onlyowner", "Only the owner can unlock this ship" },
            { "lockedcargo_msg_added", "You can now use this ship when it is locked" },
            { "lockedcargo_msg_removed", "You can no longer use this ship when it is locked" },
        };
    }
}
