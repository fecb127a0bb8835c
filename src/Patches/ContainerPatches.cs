using HarmonyLib;

namespace LockedCargo.Patches
{
    // The choke point for interaction with the ship's chests: Use and Alt-Use both run
    // Interact. High priority so a denied interaction shows "No access" first.
    [HarmonyPatch(typeof(Container), nameof(Container.Interact))]
    [HarmonyPriority(900)]
    internal static class Container_Interact_ShipLock
    {
        /// <summary>
        /// Priority 900 puts this prefix ahead of other Interact patches, so a denial ends the call
        /// before they run.
        /// </summary>
        private static bool Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            // Hold-repeat calls pass through, so one press gives one toggle.
            if (hold) return true;
            // Other players' interactions come in as remote requests and are judged by the
            // CheckAccess patch.
            if (character is not Player player || player != Player.m_localPlayer) return true;

            Ship ship = ShipLock.FromContainer(__instance);
            if (!ship || !ShipLock.NetView(ship)) return true;

            ShipLock.RecordOwnerNameIfNeeded(ship, player);

            if (alt)
            {
                ShipAlt.Handle(ship, player, __instance.transform.position);
                // __result true counts the press as handled even when access is refused, so the
                // vanilla code and its message never run.
                __result = true;
                return false;
            }

            if (ShipLock.LocalDenied(ship))
            {
                ShipLock.Deny(ship, __instance.transform.position, Texts.GameNoAccess);
                __result = true;
                return false;
            }

            return true;
        }
    }

    // Access checks on a locked ship's chests. Tightening only: a refusal from anything
    // else stands.
    [HarmonyPatch(typeof(Container), nameof(Container.CheckAccess))]
    [HarmonyPriority(Priority.Last)]
    internal static class Container_CheckAccess_ShipLock
    {
        private static void Postfix(Container __instance, long playerID, ref bool __result)
        {
            // A refusal from earlier checks is kept: this postfix only ever turns true into false.
            if (!__result) return;

            Ship ship = ShipLock.FromContainer(__instance);
            if (!ship || !ShipLock.IsLocked(ship)) return;

            // Sender uid 0 makes the admin lookup go by player id alone, since the caller's
            // session is not known here.
            if (!ShipLock.HasAccess(ship, playerID, ShipLock.AdminBypassFor(playerID, 0L)))
            {
                __result = false;
            }
        }
    }

    // The lock state and the alt action on the chest hover line.
    [HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
    [HarmonyPriority(Priority.Low)]
    internal static class Container_GetHoverText_ShipLock
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            Ship ship = ShipLock.FromContainer(__instance);
            if (!ship || !ShipLock.NetView(ship) || !Player.m_localPlayer) return;

            if (ShipLock.LocalDenied(ship))
            {
                // Replaces the whole vanilla hover so a denied player sees only the name and "No
                // access"; the status lines are added after.
                __result = Localization.instance.Localize(__instance.m_name + "\n" + Texts.GameNoAccess);
            }

            __result += Localization.instance.Localize(Texts.StatusLines(ship, true));
        }
    }

    // Same lines on the ship controls hover.
    [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.GetHoverText))]
    [HarmonyPriority(Priority.Low)]
    internal static class ShipControlls_GetHoverText_ShipLock
    {
        private static void Postfix(ShipControlls __instance, ref string __result)
        {
            Ship ship = __instance.m_ship;
            if (!ship || !ShipLock.NetView(ship) || !Player.m_localPlayer) return;

            __result += Localization.instance.Localize(Texts.StatusLines(ship, true));
        }
    }

    // Reactive, not preventive: an open chest closes once the local player loses access.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    internal static class InventoryGui_Update_CloseLockedCargo
    {
        /// <summary>
        /// Checked every frame, so a chest closes as soon as the synced lock state denies access.
        /// </summary>
        private static void Postfix(InventoryGui __instance, Container ___m_currentContainer)
        {
            if (!___m_currentContainer || !Player.m_localPlayer) return;

            Ship ship = ShipLock.FromContainer(___m_currentContainer);
            if (ship && ShipLock.LocalDenied(ship))
            {
                // Hide closes the chest window along with the rest of the inventory screen.
                __instance.Hide();
            }
        }
    }
}
