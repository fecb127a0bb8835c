/*
 * Keeps three other mods from reaching the contents of locked ship containers by patching their
 * types when they are found by name at runtime. Apply looks up each type and, through the shared
 * Patch helper, attaches prefixes, postfixes or finalizers to named methods. A missing type is
 * skipped silently, and a missing method only logs a warning. The hopper and tracker hooks each
 * test the single container behind the call. The villager hooks wrap whole stocking and depositing
 * calls: a depth counter and a list shared between prefix and finalizer mark locked ship
 * containers as in use for the duration and undo only the marks they set.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LockedCargo.Compat
{
    // Optional compatibility for mods that reach container contents without going
    // through the player's own interaction. Detection and patching are by type name,
    // so the dependency stays soft.
    internal static class IndirectAccessCompat
    {
        /// <summary>
        /// Fully qualified type names passed to AccessTools.TypeByName; if a name is not loaded,
        /// the matching Patch method returns without patching anything.
        /// </summary>
        internal const string HopperTargetType = "ValheimHopper.Logic.ContainerTarget";
        internal const string GorilaTrackerType = "GorilaChestMod.ContainerTracker";
        internal const string VillagerAIType = "VikingsVillage.VillagerAI";

        /// <summary>
        /// Getter and setter for the container's private m_inUse flag, bound once; the village
        /// scope uses it to mark and unmark containers.
        /// </summary>
        private static readonly AccessTools.FieldRef<Container, bool> InUse =
            AccessTools.FieldRefAccess<Container, bool>("m_inUse");
        /// <summary>
        /// Containers whose flag this class set to true, so the finalizer clears only those and
        /// leaves containers that were already in use untouched.
        /// </summary>
        private static readonly List<Container> s_markedInUse = new List<Container>();
        /// <summary>
        /// Count of villager calls currently inside a scope; only the outermost entry marks
        /// containers, and only the matching outermost exit unmarks them.
        /// </summary>
        private static int s_villageDepth;

        internal static void Apply(Harmony harmony)
        {
            PatchHopper(harmony);
            PatchGorila(harmony);
            PatchVillage(harmony);
        }

        private static void PatchVillage(Harmony harmony)
        {
            Type village = AccessTools.TypeByName(VillagerAIType);
            if (village == null) return;
            Patch(harmony, village, "StockChest", prefix: nameof(Village_Scope_Prefix), finalizer: nameof(Village_Scope_Finalizer));
            // Deposit is resolved with an explicit (string, int) signature, so an overload with
            // other parameters is not patched.
            Patch(harmony, village, "Deposit", prefix: nameof(Village_Scope_Prefix), finalizer: nameof(Village_Scope_Finalizer),
                args: new[] { typeof(string), typeof(int) });
            // The prefix replaces the chest search, and the postfix also clears a locked ship
            // container from whatever result reaches it.
            Patch(harmony, village, "KilnChest", prefix: nameof(Village_KilnChest_Prefix), postfix: nameof(Village_ChestFinder_Postfix));
        }

        // Nearest usable container within 6 m of the kiln, skipping locked ship cargo.
        private static bool Village_KilnChest_Prefix(Smelter s, ref Container __result)
        {
            // With no smelter the original method runs unchanged.
            if (!s) return true;

            Container nearest = null;
            // 36 is 6 squared, so only containers nearer than the 6 m overlap radius can win, and
            // squared distances avoid square roots; a container 5 m away gives 25 < 36 and is kept
            // unless a nearer one follows.
            float nearestSqr = 36f;
            foreach (Collider collider in Physics.OverlapSphere(s.transform.position, 6f))
            {
                // Colliders on child objects resolve to their parent container, so a container
                // with several colliders may be checked more than once, which does not change the
                // minimum.
                Container container = collider.GetComponentInParent<Container>();
                if (!container || container.GetInventory() == null || LockedShipCargo(container)) continue;
                float sqr = (container.transform.position - s.transform.position).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearestSqr = sqr;
                    nearest = container;
                }
            }
            __result = nearest;
            // Returning false skips the original method; __result stays null when no container
            // qualifies.
            return false;
        }

        // While villagers stock or deposit, locked ship containers are marked in use.
        private static void Village_Scope_Prefix()
        {
            // Post-increment: the first caller sees 0 and proceeds, while nested callers see a
            // positive value and return after being counted.
            if (s_villageDepth++ > 0) return;

            // Ship.Instances holds IMonoUpdater entries, so each is cast, and non-ship or unlocked
            // entries are skipped.
            foreach (IMonoUpdater instance in Ship.Instances)
            {
                Ship ship = instance as Ship;
                if (!ship || !ShipLock.IsLocked(ship)) continue;
                foreach (Container container in ship.GetComponentsInChildren<Container>())
                {
                    // Containers already in use are neither changed nor recorded, so the finalizer
                    // will not free them.
                    if (container && !InUse(container))
                    {
                        InUse(container) = true;
                        s_markedInUse.Add(container);
                    }
                }
            }
        }

        /// <summary>
        /// As a finalizer, this decrements the depth and removes the marks even when the patched
        /// villager method throws.
        /// </summary>
        private static void Village_Scope_Finalizer()
        {
            if (--s_villageDepth > 0) return;

            // A depth that went negative, e.g. from a finalizer without a matching prefix, is
            // reset to zero before unmarking.
            s_villageDepth = 0;
            foreach (Container container in s_markedInUse)
                if (container) InUse(container) = false;
            s_markedInUse.Clear();
        }

        private static void Village_ChestFinder_Postfix(ref Container __result)
        {
            if (__result && LockedShipCargo(__result)) __result = null;
        }

        private static void PatchHopper(Harmony harmony)
        {
            Type target = AccessTools.TypeByName(HopperTargetType);
            if (target == null) return;
            // GetItems and CanAddItem are corrected after they run, while AddItem and RemoveItem
            // are stopped before they run.
            Patch(harmony, target, "GetItems", postfix: nameof(Hopper_GetItems_Postfix));
            Patch(harmony, target, "CanAddItem", postfix: nameof(Hopper_CanAddItem_Postfix));
            Patch(harmony, target, "AddItem", prefix: nameof(Hopper_Skip_Prefix));
            Patch(harmony, target, "RemoveItem", prefix: nameof(Hopper_Skip_Prefix));
        }

        private static void PatchGorila(Harmony harmony)
        {
            Type tracker = AccessTools.TypeByName(GorilaTrackerType);
            if (tracker == null) return;
            Patch(harmony, tracker, "IsUsable", postfix: nameof(Gorila_IsUsable_Postfix));
        }

        private static void Patch(Harmony harmony, Type type, string method, string prefix = null, string postfix = null,
            string finalizer = null, Type[] args = null)
        {
            // A null args lets AccessTools match the method by name alone.
            MethodInfo original = AccessTools.Method(type, method, args);
            if (original == null)
            {
                LockedCargoPlugin.Log.LogWarning($"Compat: {type.FullName}.{method} not found; not patched");
                return;
            }

            // Prefixes run first and postfixes last among patches on the same method, so this
            // class's check comes before other prefixes and has the final say over other
            // postfixes.
            HarmonyMethod prefixMethod = prefix == null ? null
                : new HarmonyMethod(typeof(IndirectAccessCompat), prefix) { priority = Priority.First };
            HarmonyMethod postfixMethod = postfix == null ? null
                : new HarmonyMethod(typeof(IndirectAccessCompat), postfix) { priority = Priority.Last };
            HarmonyMethod finalizerMethod = finalizer == null ? null
                : new HarmonyMethod(typeof(IndirectAccessCompat), finalizer);
            harmony.Patch(original, prefix: prefixMethod, postfix: postfixMethod, finalizer: finalizerMethod);
            LockedCargoPlugin.Log.LogInfo($"Compat: patched {type.FullName}.{method}");
        }

        private static bool LockedShipCargo(object component)
        {
            // Accepts any patched instance; a non-Component yields null, and that null is passed
            // on to the container lookup.
            Component comp = component as Component;
            Ship ship = ShipLock.FromContainer(comp ? comp.GetComponent<Container>() : null);
            return ship && ShipLock.IsLocked(ship);
        }

        private static void Hopper_GetItems_Postfix(object __instance, ref IEnumerable<ItemDrop.ItemData> __result)
        {
            // An empty sequence makes a locked ship container look empty to the hopper.
            if (LockedShipCargo(__instance)) __result = Enumerable.Empty<ItemDrop.ItemData>();
        }

        private static void Hopper_CanAddItem_Postfix(object __instance, ref bool __result)
        {
            if (__result && LockedShipCargo(__instance)) __result = false;
        }

        private static bool Hopper_Skip_Prefix(object __instance)
        {
            // Returning false skips the hopper's AddItem or RemoveItem entirely for locked ship
            // cargo.
            return !LockedShipCargo(__instance);
        }

        private static void Gorila_IsUsable_Postfix(Container container, long playerId, ref bool __result)
        {
            if (!__result) return;
            Ship ship = ShipLock.FromContainer(container);
            // A usable result is revoked only when the ship is locked and the given player lacks
            // access; 0L is passed as the sender to AdminBypassFor.
            if (ship && ShipLock.IsLocked(ship) && !ShipLock.HasAccess(ship, playerId, ShipLock.AdminBypassFor(playerId, 0L)))
                __result = false;
        }
    }
}
