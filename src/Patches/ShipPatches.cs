using HarmonyLib;

namespace LockedCargo.Patches
{
    // Registers the lock RPCs on every ship.
    [HarmonyPatch(typeof(Ship), "Awake")]
    internal static class Ship_Awake_Register
    {
        private static void Postfix(Ship __instance)
        {
            ShipLock.Register(__instance);
        }
    }

    // Fresh hulls default to locked with the local builder as owner.
    [HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    internal static class Piece_SetCreator_InitialiseShip
    {
        private static void Postfix(Piece __instance, long uid)
        {
            // Runs only when the creator was really set to this uid, so a zero or refused creator
            // does nothing.
            if (uid == 0L || __instance.GetCreator() != uid) return;

            Ship ship = __instance.GetComponent<Ship>();
            if (!ship) return;

            Player local = Player.m_localPlayer;
            // Only the placing client sets the lock defaults; other clients see them once the ZDO
            // syncs.
            if (local && local.GetPlayerID() == uid)
            {
                ShipLock.InitialiseNewShip(ship, local);
            }
        }
    }
}
