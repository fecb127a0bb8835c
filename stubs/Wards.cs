// Stand-in for the ward mod (ProtectiveWards): its plug-in, which BepInEx loads before this one, and
// whose own patches refuse the use of objects and hammer work inside another player's ward unless its
// IsObjectOwnedByPlayerWithWardAccess or IsBuildingRestricted lets them through. Written from
// src/Compat's calls and ../shared/design.md.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace ProtectiveWards
{
    [BepInPlugin("shudnal.ProtectiveWards", "Protective Wards", "1.0.0")]
    public class ProtectiveWards : BaseUnityPlugin
    {
        private Harmony m_harmony;

        private void Awake()
        {
            m_harmony = new Harmony("shudnal.ProtectiveWards");
            m_harmony.PatchAll(typeof(ProtectiveWards).Assembly);
        }

        private void OnDestroy() => m_harmony?.UnpatchAll(m_harmony.Id);

        internal static bool InForeignWard(Vector3 point, long playerID)
        {
            return PrivateArea.m_allAreas.Any(area => area.IsInside(point, 0f) && !area.HaveAccess(playerID));
        }

        // Objects built by someone whom every ward around them lets in.
        public static bool IsObjectOwnedByPlayerWithWardAccess(Component component, Player interactingPlayer)
        {
            Piece piece = component.GetComponentInParent<Piece>();
            return piece && piece.GetCreator() != 0L && !InForeignWard(component.transform.position, piece.GetCreator());
        }

        internal static bool Refuse(Player player)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_privatezone");
            return false;
        }
    }

    public static class BackgroundProtection
    {
        public static bool IsBuildingRestricted(Player player, Vector3 point) => ProtectiveWards.InForeignWard(point, player.GetPlayerID());
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class Player_Interact_Ward
    {
        private static bool Prefix(Player __instance, GameObject go)
        {
            Component target = go ? go.GetComponentInParent<Interactable>() as Component : null;
            if (!target || !ProtectiveWards.InForeignWard(target.transform.position, __instance.GetPlayerID()) ||
                ProtectiveWards.IsObjectOwnedByPlayerWithWardAccess(target, __instance)) return true;
            return ProtectiveWards.Refuse(__instance);
        }
    }

    [HarmonyPatch]
    internal static class Player_Hammer_Ward
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), nameof(Player.RemovePiece));
            yield return AccessTools.Method(typeof(Player), nameof(Player.Repair));
        }

        private static bool Prefix(Player __instance)
        {
            Piece piece = __instance.GetHoveringPiece();
            if (!piece || !BackgroundProtection.IsBuildingRestricted(__instance, piece.transform.position)) return true;
            return ProtectiveWards.Refuse(__instance);
        }
    }
}
