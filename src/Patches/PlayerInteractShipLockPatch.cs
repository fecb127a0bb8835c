/*
 * Enforces the ship lock on the local player's own actions and on remove requests handled by a
 * piece's owner. The interact, item use, hammer removal and repair prefixes each resolve the ship
 * behind the target. When ShipLock.LocalDenied reports that ship, they show a deny message and
 * skip the game's method. DeniedShipInteractable is the shared test, and it lets seats, ladders,
 * the helm and containers through. Alt-interact on a ship's helm or container goes to
 * ShipAlt.Handle instead of the game, and removal or repair on a ship with precedence opens
 * WardPrecedenceScope at the piece, which finalizers close.
 */
using HarmonyLib;
using LockedCargo.Compat;
using UnityEngine;

namespace LockedCargo.Patches
{
    [HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    [HarmonyPriority(900)]
    internal static class Player_Interact_ShipLock
    {
        private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
        {
            // Interactions by other players or with no object go to the game unchanged.
            if (__instance != Player.m_localPlayer || !go) return true;

            // Alt-interact on a ship's helm or storage is handled by the ship lock;
            // unrelated interactables continue to vanilla.
            if (alt && !hold && TryHandleShipToggle(__instance, go)) return false;

            // Both single and held interaction are blocked, but only a single press shows the
            // message, so holding does not repeat it.
            if (!DeniedShipInteractable(go, out Ship ship)) return true;
            if (!hold) ShipLock.Deny(ship, go.transform.position, Texts.GameNoAccess);
            return false;
        }

        private static bool TryHandleShipToggle(Player player, GameObject go)
        {
            // While the player attacks or dodges, the alt press is not consumed and falls through
            // to the other checks.
            if (player.InAttack() || player.InDodge()) return false;

            Interactable interactable = go.GetComponentInParent<Interactable>();
            Ship ship = null;
            Component anchor = null;
            if (interactable is Container container)
            {
                ship = ShipLock.FromContainer(container);
                anchor = container;
            }
            else if (interactable is ShipControlls controls)
            {
                ship = controls.m_ship;
                anchor = controls;
            }

            // Anything other than a container or helm leaves ship null and is not handled; a ship
            // for which ShipLock.NetView gives nothing is also left to the game.
            if (!ship || !ShipLock.NetView(ship)) return false;
            ShipLock.RecordOwnerNameIfNeeded(ship, player);
            ShipAlt.Handle(ship, player, anchor.transform.position);
            return true;
        }

        // Interactables on a ship the local player may not use, other than seats,
        // ladders, the helm and containers.
        internal static bool DeniedShipInteractable(GameObject go, out Ship ship)
        {
            // ship is assigned before any test, so callers can receive a ship even when false is
            // returned.
            ship = go ? go.GetComponentInParent<Ship>() : null;
            if (!ship || !ShipLock.LocalDenied(ship)) return false;

            Interactable interactable = go.GetComponentInParent<Interactable>();
            // The interactable is searched from go upward, so an object on a denied ship with no
            // Interactable returns false.
            return interactable != null && !(interactable is Chair) && !(interactable is Ladder) &&
                   !(interactable is ShipControlls) && !(interactable is Container);
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    [HarmonyPriority(900)]
    internal static class Humanoid_UseItem_ShipLock
    {
        /// <summary>
        /// Accessor for the player's private m_hovering field.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> Hovering =
            AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");

        private static void Prefix(Humanoid __instance, bool fromInventoryGui, out GameObject __state)
        {
            __state = null;
            // Use from the inventory screen and use by other humanoids keep their hover target.
            if (fromInventoryGui || __instance is not Player player || player != Player.m_localPlayer) return;

            GameObject hover = Hovering(player);
            if (Player_Interact_ShipLock.DeniedShipInteractable(hover, out _))
            {
                __state = hover;
                // Clearing the hover target makes the game's item use act as if nothing were
                // hovered; the original target is kept in __state.
                Hovering(player) = null;
            }
        }

        private static void Finalizer(Humanoid __instance, GameObject __state)
        {
            // The target is restored in a finalizer so this still happens if UseItem throws, and
            // only when nothing set a new hover target meanwhile.
            if (__state && __instance is Player player && !Hovering(player)) Hovering(player) = __state;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.TryUseItemOnInteractable))]
    [HarmonyPriority(900)]
    internal static class Humanoid_TryUseItemOnInteractable_ShipLock
    {
        private static bool Prefix(Humanoid __instance, GameObject hoverObject, bool fromInventoryGui)
        {
            if (fromInventoryGui || __instance != Player.m_localPlayer) return true;
            if (!Player_Interact_ShipLock.DeniedShipInteractable(hoverObject, out Ship ship)) return true;
            ShipLock.Deny(ship, hoverObject.transform.position, Texts.GameNoAccess);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
    [HarmonyPriority(900)]
    internal static class Player_RemovePiece_ShipLock
    {
        /// <summary>
        /// ___m_removeRayMask is the player's private ray mask, injected by Harmony.
        /// </summary>
        private static bool Prefix(Player __instance, ref bool __result, int ___m_removeRayMask)
        {
            if (__instance != Player.m_localPlayer || !GameCamera.instance) return true;

            Transform cam = GameCamera.instance.transform;
            // Repeats the camera ray with a 50 m range and the player's maximum place distance;
            // when nothing is hit within reach, the game's removal runs with no scope opened.
            if (!Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 50f, ___m_removeRayMask) ||
                Vector3.Distance(hit.point, __instance.m_eye.position) >= __instance.m_maxPlaceDistance) return true;

            Piece piece = hit.collider.GetComponentInParent<Piece>();
            Ship ship = ShipLock.FromPiece(piece);
            if (!ShipLock.LocalDenied(ship))
            {
                if (ship && ShipLock.HasShipPrecedence(ship, ShipLock.LocalPlayerID(), ShipLock.LocalAdminBypass()))
                    WardPrecedenceScope.Begin(piece.transform.position);
                return true;
            }

            ShipLock.Deny(ship, hit.point, Texts.GamePrivateZone);
            __result = false;
            return false;
        }

        /// <summary>
        /// The scope is closed even when it was never opened or the method threw, because End only
        /// clears the active flag.
        /// </summary>
        private static void Finalizer() => WardPrecedenceScope.End();
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Repair))]
    [HarmonyPriority(900)]
    internal static class Player_Repair_ShipLock
    {
        private static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !__instance.InPlaceMode()) return true;

            Piece hovering = __instance.GetHoveringPiece();
            Ship ship = ShipLock.FromPiece(hovering);
            if (!ShipLock.LocalDenied(ship))
            {
                if (ship && ShipLock.HasShipPrecedence(ship, ShipLock.LocalPlayerID(), ShipLock.LocalAdminBypass()))
                    WardPrecedenceScope.Begin(hovering.transform.position);
                return true;
            }

            ShipLock.Deny(ship, hovering.transform.position, Texts.GamePrivateZone);
            return false;
        }

        private static void Finalizer() => WardPrecedenceScope.End();
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
    [HarmonyPriority(900)]
    internal static class WearNTear_RPC_Remove_ShipLock
    {
        private static bool Prefix(WearNTear __instance, long sender, ZNetView ___m_nview)
        {
            // Only the owner of the piece's net object decides; other peers let the call through
            // to the game.
            if (!___m_nview || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;

            Ship ship = ShipLock.FromPiece(__instance.GetComponent<Piece>());
            // When the piece lookup finds no ship, a Ship among the WearNTear's parents is used
            // instead.
            if (!ship) ship = __instance.GetComponentInParent<Ship>();
            if (!ship || !ShipLock.IsLocked(ship)) return true;

            long playerID = ShipLock.ResolvePlayerID(sender);
            // A zero ID means the sender could not be matched to a player; the local peer and the
            // server peer are allowed, and any other such sender is refused and logged.
            if (playerID == 0L)
            {
                if (sender == ZNet.GetUID() || (ZRoutedRpc.instance != null && sender == ZRoutedRpc.instance.GetServerPeerID()))
                    return true;
                LockedCargoPlugin.Log.LogWarning(
                    $"Remove request for locked {ship.name} from unknown sender {sender}; refused");
                return false;
            }

            if (ShipLock.HasAccess(ship, playerID, ShipLock.AdminBypassFor(playerID, sender))) return true;
            LockedCargoPlugin.Log.LogInfo($"Refused removal of locked {ship.name} by player {playerID}");
            return false;
        }
    }
}
