/*
 * Applies the ship lock to the helm: the local player's interaction, each run of
 * ShipControlls.ApplyControlls, and control requests answered by the ship's owner. The local
 * prefixes record the owner's name, send alt-interact to ShipAlt.Handle and deny a locked-out
 * player, while the RPC prefix answers a refused request itself.
 */
using HarmonyLib;

namespace LockedCargo.Patches
{
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
    [HarmonyPriority(900)]
    internal static class ShipControlls_Interact_ShipLock
    {
        private static bool Prefix(ShipControlls __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
        {
            // Repeated interaction is left to the game, so the lock and alt handling act once per
            // press.
            if (repeat) return true;
            if (character is not Player player || player != Player.m_localPlayer) return true;
            Ship ship = __instance.m_ship;
            if (!ship || !ShipLock.NetView(ship)) return true;

            ShipLock.RecordOwnerNameIfNeeded(ship, player);
            if (alt)
            {
                ShipAlt.Handle(ship, player, __instance.transform.position);
                __result = false;
                return false;
            }

            if (ShipLock.LocalDenied(ship))
            {
                ShipLock.Deny(ship, __instance.transform.position, Texts.GameNoAccess);
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.ApplyControlls))]
    [HarmonyPriority(900)]
    internal static class ShipControlls_ApplyControlls_ShipLock
    {
        private static bool Prefix(ShipControlls __instance)
        {
            Player player = Player.m_localPlayer;
            Ship ship = __instance.m_ship;
            if (!player || !ship || !ShipLock.LocalDenied(ship)) return true;

            // A denied player already at the helm is released from it.
            player.StopDoodadControl();
            ShipLock.Deny(ship, __instance.transform.position, Texts.GameNoAccess);
            return false;
        }
    }

    [HarmonyPatch(typeof(ShipControlls), "RPC_RequestControl")]
    [HarmonyPriority(900)]
    internal static class ShipControlls_RPC_RequestControl_ShipLock
    {
        private static bool Prefix(ShipControlls __instance, long sender, long playerID, ZNetView ___m_nview)
        {
            Ship ship = __instance.m_ship;
            // Only the owner of the helm's net object decides, and only for locked ships.
            if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner() || !ship || !ShipLock.IsLocked(ship)) return true;
            if (ShipLock.HasAccess(ship, playerID, ShipLock.AdminBypassFor(playerID, sender))) return true;

            LockedCargoPlugin.Log.LogInfo($"Refused helm of locked {ship.name} to player {playerID}");
            // The refusal is sent back as RequestRespons with false so the requester gets an
            // answer even though the original method is skipped.
            ___m_nview.InvokeRPC(sender, "RequestRespons", false);
            return false;
        }
    }
}
