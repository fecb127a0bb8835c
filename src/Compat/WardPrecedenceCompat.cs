/*
 * Lets a player with precedence on a ship act on it despite ward checks, and keeps wards from
 * opening parts of a ship the local player is denied. Apply patches two methods of the ward mod
 * when they are found by name; their postfixes turn a refusal into an allowance for a ship the
 * player has precedence on or at the point scoped by the hammer prefixes. Two static scopes carry
 * that context: WardPrecedenceScope holds one point set by the remove and repair prefixes, and
 * ShipPartScope holds the ship resolved from the local player's target. Prefixes set ShipPartScope
 * and finalizers clear it on the crosshair, interact and item-use calls. PrivateArea.CheckAccess
 * consults both scopes to flip its result and suppress its flash.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace LockedCargo.Compat
{
    // Soft bridge to ProtectiveWards: a player with precedence on a ship passes its
    // ward checks on that ship. Looked up by type name so the dependency stays optional.
    internal static class WardPrecedenceCompat
    {
        internal const string ProtectiveWardsType = "ProtectiveWards.ProtectiveWards";
        internal const string ExemptionMethod = "IsObjectOwnedByPlayerWithWardAccess";
        internal const string BackgroundProtectionType = "ProtectiveWards.BackgroundProtection";
        internal const string BuildingRestrictedMethod = "IsBuildingRestricted";

        internal static void Apply(Harmony harmony)
        {
            Type wards = AccessTools.TypeByName(ProtectiveWardsType);
            // Without the main ward type nothing here is patched, including the second helper.
            if (wards == null) return;
            System.Reflection.MethodInfo method = AccessTools.Method(wards, ExemptionMethod,
                new[] { typeof(Component), typeof(Player) });
            if (method == null) {
                LockedCargoPlugin.Log.LogWarning(
                    $"Compat: {ProtectiveWardsType}.{ExemptionMethod} not found; not patched");
                return;
            }
            harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(WardPrecedenceCompat), nameof(Exemption_Postfix)) { priority = Priority.Last });
            LockedCargoPlugin.Log.LogInfo($"Compat: patched {ProtectiveWardsType}.{ExemptionMethod}");

            // Hammer removal and repair are also screened by a separate helper; its
            // restriction is cleared only at the point the local prefix scoped.
            Type bg = AccessTools.TypeByName(BackgroundProtectionType);
            System.Reflection.MethodInfo bgMethod = bg == null ? null : AccessTools.Method(bg, BuildingRestrictedMethod,
                new[] { typeof(Player), typeof(Vector3) });
            // A missing helper type or method only logs, and the exemption patch applied above
            // stays in place.
            if (bgMethod == null) {
                LockedCargoPlugin.Log.LogWarning(
                    $"Compat: {BackgroundProtectionType}.{BuildingRestrictedMethod} not found; not patched");
                return;
            }
            harmony.Patch(bgMethod,
                postfix: new HarmonyMethod(typeof(WardPrecedenceCompat), nameof(BuildingRestricted_Postfix)) { priority = Priority.Last });
            LockedCargoPlugin.Log.LogInfo($"Compat: patched {BackgroundProtectionType}.{BuildingRestrictedMethod}");
        }

        static void BuildingRestricted_Postfix(Vector3 point, ref bool __result)
        {
            // A restricting result is cleared only when the point lies within 0.01 m of the scoped
            // hammer point.
            if (__result && WardPrecedenceScope.MatchesHammerPoint(point)) __result = false;
        }

        static void Exemption_Postfix(Component component, Player interactingPlayer, ref bool __result)
        {
            // Results that are already exempt and missing arguments are left as they are; this
            // postfix only widens access.
            if (__result || !component || !interactingPlayer) return;
            Ship ship = component.GetComponentInParent<Ship>();
            // When no Ship is found among the parents, the ship referenced by a parent
            // ShipControlls is used instead.
            if (!ship) {
                ShipControlls controls = component.GetComponentInParent<ShipControlls>();
                ship = controls ? controls.m_ship : null;
            }
            if (!ship) return;
            long playerID = interactingPlayer.GetPlayerID();
            if (ShipLock.HasShipPrecedence(ship, playerID, ShipLock.AdminBypassFor(playerID, 0L)))
                __result = true;
        }
    }

    // Point scoped by the local hammer-remove and repair prefixes.
    internal static class WardPrecedenceScope
    {
        /// <summary>
        /// Shared between Begin and End with no nesting count, so a nested Begin overwrites the
        /// point and the first End clears it.
        /// </summary>
        static bool s_active;
        static Vector3 s_point;
        internal static void Begin(Vector3 point) { s_active = true; s_point = point; }
        internal static void End() { s_active = false; }
        /// <summary>
        /// 0.0001 is 0.01 squared, so the points must lie within 1 cm; a point 0.005 m away gives
        /// 0.000025 and matches.
        /// </summary>
        internal static bool MatchesHammerPoint(Vector3 point) { return s_active && (point - s_point).sqrMagnitude <= 0.0001f; }
        internal static bool Matches(Vector3 point, float radius)
        {
            // Only zero-radius checks match, so area checks with a radius never gain precedence;
            // either the hammer point or any point near a scoped ship qualifies.
            return radius == 0f && ((s_active && (point - s_point).sqrMagnitude <= 0.0001f) || ShipPartScope.Matches(point));
        }
    }

    // The ship under the local player's crosshair, interaction or item use: one the
    // player has precedence on, or one whose part the player is denied.
    internal static class ShipPartScope
    {
        /// <summary>
        /// Compared squared against 625, so a point up to 25 m from the ship's transform counts as
        /// part of it.
        /// </summary>
        const float MaxPartDistance = 25f;
        static Ship s_ship, s_deniedShip;
        static int s_depth;
        // Nested calls keep the outermost scope; it is cleared when the depth returns to zero.
        internal static void Begin(GameObject target)
        {
            ++s_depth;
            // Depth is counted before any early return so that every End balances a Begin; an
            // already scoped ship, a missing target or no local player changes nothing else.
            if (s_ship || s_deniedShip || !target || !Player.m_localPlayer) return;
            Ship ship = target.GetComponentInParent<Ship>();
            if (!ship) { ShipControlls controls = target.GetComponentInParent<ShipControlls>(); ship = controls ? controls.m_ship : null; }
            // A ship with precedence is stored and the denial check is skipped, so at most one of
            // the two fields is set.
            if (ship && ShipLock.HasShipPrecedence(ship, ShipLock.LocalPlayerID(), ShipLock.LocalAdminBypass())) { s_ship = ship; return; }
            if (LockedCargo.Patches.Player_Interact_ShipLock.DeniedShipInteractable(target, out Ship deniedShip)) s_deniedShip = deniedShip;
        }
        /// <summary>
        /// Resetting to zero keeps extra End calls from driving the depth negative.
        /// </summary>
        internal static void End() { if (--s_depth <= 0) { s_depth = 0; s_ship = null; s_deniedShip = null; } }
        /// <summary>
        /// This is a distance test rather than identity, so any point near the scoped ship's
        /// position matches: 20 m gives 400 &lt;= 625 and matches, while 30 m gives 900 and does
        /// not.
        /// </summary>
        internal static bool Matches(Vector3 point) { return s_ship && (point - s_ship.transform.position).sqrMagnitude <= MaxPartDistance * MaxPartDistance; }
        internal static bool DeniedMatches(Vector3 point) { return s_deniedShip && (point - s_deniedShip.transform.position).sqrMagnitude <= MaxPartDistance * MaxPartDistance; }
    }
    [HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
    internal static class Hud_UpdateCrosshair_ShipPartScope
    {
        /// <summary>
        /// A null player becomes a null target, and Begin still counts depth so the finalizer
        /// balances it.
        /// </summary>
        static void Prefix(Player player) { ShipPartScope.Begin(player ? player.GetHoverObject() : null); }
        static void Finalizer() { ShipPartScope.End(); }
    }
    [HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class Player_Interact_ShipPartScope
    {
        // Priority 1000 runs this prefix before the 900-priority ship lock prefix on the same
        // method, so the scope is already set when that prefix runs.
        [HarmonyPriority(1000)]
        static void Prefix(Player __instance, GameObject go) { ShipPartScope.Begin(__instance == Player.m_localPlayer ? go : null); }
        static void Finalizer() { ShipPartScope.End(); }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UseItem))]
    internal static class Humanoid_UseItem_ShipPartScope
    {
        [HarmonyPriority(1000)]
        static void Prefix(Humanoid __instance) { ShipPartScope.Begin(__instance == Player.m_localPlayer ? __instance.GetHoverObject() : null); }
        static void Finalizer() { ShipPartScope.End(); }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.TryUseItemOnInteractable))]
    internal static class Humanoid_TryUseItemOnInteractable_ShipPartScope
    {
        [HarmonyPriority(1000)]
        static void Prefix(Humanoid __instance, GameObject hoverObject) { ShipPartScope.Begin(__instance == Player.m_localPlayer ? hoverObject : null); }
        static void Finalizer() { ShipPartScope.End(); }
    }
    [HarmonyPatch(typeof(PrivateArea), nameof(PrivateArea.CheckAccess))]
    internal static class PrivateArea_CheckAccess_ShipPrecedence
    {
        [HarmonyPriority(900)]
        static void Prefix(Vector3 point, float radius, ref bool flash)
        {
            // Suppressing flash hides the ward's feedback for an access that the postfix will then
            // grant.
            if (WardPrecedenceScope.Matches(point, radius)) flash = false;
        }
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Vector3 point, float radius, ref bool __result)
        {
            if (!__result && WardPrecedenceScope.Matches(point, radius)) __result = true;
            // Parts of a ship the local player is denied stay denied even where a ward allows them.
            else if (__result && radius == 0f && ShipPartScope.DeniedMatches(point)) __result = false;
        }
    }
}
