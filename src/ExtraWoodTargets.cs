/*
 * Lets wood-supplying Privozo stacks refuel player-placed cooking stations and smelters, and lets
 * players switch that supply off per station. Supported decides which stations qualify, and
 * Supplier maps each one to the nearest stack. Targets rescans the scene at most every five
 * seconds into a shared cache, which Fill uses to transfer wood and Connections uses to count
 * links and estimate burn rate. Harmony patches register a toggle RPC when a station wakes,
 * annotate the fuel switch's hover text, and turn alt-interact on that switch into the toggle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace NorleMex
{
    internal static class ExtraWoodTargets
    {
        /// <summary>
        /// Read by reflection because Connections needs the smelter's blocked state and the oven's
        /// uncooked-item check, and does not burn rate while either says the station is idle.
        /// </summary>
        private static readonly FieldInfo Blocked = AccessTools.Field(typeof(Smelter), "m_blockedSmoke");
        private static readonly MethodInfo OvenActive = AccessTools.Method(typeof(CookingStation), "HaveUncookedItem");
        /// <summary>
        /// Shared by every caller of Targets; entries may be destroyed objects until the next
        /// rescan replaces the array.
        /// </summary>
        private static Component[] cached = new Component[0];
        private static float nextDiscovery;

        internal static bool Supported(Component target)
        {
            if (!target) return false;
            var oven = target as CookingStation;
            // Ovens also need m_useFuel set; smelters only need the prefab and fuel item to pass
            // Rules.CanFuelStation.
            if (oven) return Rules.CanFuelStation(Utils.GetPrefabName(oven.gameObject), oven.m_fuelItem ? oven.m_fuelItem.name : "") && oven.m_useFuel;
            var tub = target as Smelter;
            if (tub) return Rules.CanFuelStation(Utils.GetPrefabName(tub.gameObject), tub.m_fuelItem ? tub.m_fuelItem.name : "");
            return false;
        }

        internal static Privozo Supplier(Component target)
        {
            if (!Supported(target)) return null;
            var view = target.GetComponent<ZNetView>();
            var piece = target.GetComponent<Piece>();
            // Only networked, player-built pieces get a supplier, so world-generated stations are
            // never fed.
            if (!view || !view.IsValid() || !piece || !piece.IsPlacedByPlayer()) return null;
            return Privozo.Nearest(target.transform.position, false);
        }

        private static IEnumerable<Component> Targets()
        {
            // Rescans at most once per five seconds of unscaled time, so pausing or time scaling
            // does not stretch the interval.
            if (Time.unscaledTime >= nextDiscovery)
            {
                var found = new List<Component>();
                foreach (var oven in UnityEngine.Object.FindObjectsByType<CookingStation>(FindObjectsSortMode.None))
                    if (Supported(oven)) found.Add(oven);
                foreach (var tub in UnityEngine.Object.FindObjectsByType<Smelter>(FindObjectsSortMode.None))
                    if (Supported(tub)) found.Add(tub);
                cached = found.ToArray();
                nextDiscovery = Time.unscaledTime + 5f;
            }
            // Skips cached entries whose GameObject has been destroyed since the last scan.
            foreach (var target in cached) if (target) yield return target;
        }

        internal static void Fill(Privozo stack)
        {
            if (stack.Kind != Kind.Wood) return;
            foreach (var target in Targets())
            {
                // Each station is fed only by its nearest stack, so two stacks in range never both
                // fill it.
                if (Supplier(target) != stack) continue;
                var view = target.GetComponent<ZNetView>();
                if (view.GetZDO().GetBool(Privozo.DisabledKey)) continue;
                var oven = target as CookingStation;
                float cap = oven ? oven.m_maxFuel : ((Smelter)target).m_maxFuel;
                // Stops when the tank has no room or this stack cannot take ownership of the
                // station's ZDO.
                if (Rules.Room(cap, view.GetZDO().GetFloat("fuel")) == 0 || !stack.OwnTarget(view)) continue;
                // Supplier is checked again after OwnTarget, and the fuel is read only after both
                // checks pass.
                if (Supplier(target) != stack) continue;
                float had = view.GetZDO().GetFloat("fuel");
                Diagnostics.Context = "fuel:" + Diagnostics.Id(stack) + "->" + Diagnostics.Id(target);
                try
                {
                    // Asks for at most the remaining room; fuel is then written as the old level
                    // plus what was actually taken, not the amount asked for.
                    int taken = stack.TakeWood(Rules.Room(cap, had), out _);
                    if (taken <= 0) continue;
                    view.GetZDO().Set("fuel", had + taken);
                    // The reported seconds per fuel for a smelter is its per-product time divided
                    // by fuel per product, for example 30 s and 2 fuel gives 15 s; the divisor is
                    // at least 1.
                    Diagnostics.Transfer(stack, target, "wood family (exact items in inventory delta)", taken, had, had + taken,
                        oven ? oven.m_secPerFuel : ((Smelter)target).m_secPerProduct / Math.Max(1, ((Smelter)target).m_fuelPerProduct));
                }
                finally
                {
                    // Runs on the continue above too, so the context never stays attributed to a
                    // finished transfer.
                    Diagnostics.Context = "unattributed";
                }
            }
        }

        internal static void Connections(Privozo stack, SortedDictionary<string, int> counts, ref float rate, bool localize = true)
        {
            if (stack.Kind != Kind.Wood) return;
            foreach (var target in Targets())
            {
                if (Supplier(target) != stack) continue;
                var view = target.GetComponent<ZNetView>();
                if (view.GetZDO().GetBool(Privozo.DisabledKey)) continue;
                string label = localize ? L10n.ConnectionName(Utils.GetPrefabName(target.gameObject), "") : Rules.ConnectionName(Utils.GetPrefabName(target.gameObject), "");
                // Every linked station that is not disabled is counted, even with an empty tank;
                // only the rate below depends on fuel.
                if (!counts.ContainsKey(label)) counts[label] = 0;
                counts[label]++;
                if (view.GetZDO().GetFloat("fuel", 0f) <= 0f) continue;
                var oven = target as CookingStation;
                if (oven)
                {
                    // An oven burns fuel only if it burns while empty or currently has something
                    // uncooked.
                    if (oven.m_useFueldWhileEmpty || (bool)OvenActive.Invoke(oven, null)) rate += Rules.HourlyRate(oven.m_secPerFuel);
                }
                else
                {
                    var tub = (Smelter)target;
                    // A smelter adds burn rate only while its smoke is not blocked and it has a
                    // positive production time.
                    if (!(bool)Blocked.GetValue(tub) && tub.m_secPerProduct > 0f) rate += Rules.HourlyRate(tub.m_secPerProduct / Math.Max(1, tub.m_fuelPerProduct));
                }
            }
        }

        internal static void Register(Component target)
        {
            if (!Supported(target)) return;
            var view = target.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            view.Register(Privozo.ToggleRpc, new Action<long>(sender =>
            {
                // Only the ZDO owner flips the flag, and only while the station still has a
                // supplier, so a request that arrives after the link is gone changes nothing.
                if (!view.IsOwner() || !Supplier(target)) return;
                var zdo = view.GetZDO();
                zdo.Set(Privozo.DisabledKey, !zdo.GetBool(Privozo.DisabledKey));
            }));
        }

        private static Component FuelTarget(Switch sw)
        {
            var oven = sw.GetComponentInParent<CookingStation>();
            // Only the station's own add-fuel or add-wood switch counts, not any other switch
            // under the same parent.
            if (oven && oven.m_addFuelSwitch == sw && Supported(oven)) return oven;
            var tub = sw.GetComponentInParent<Smelter>();
            return tub && tub.m_addWoodSwitch == sw && Supported(tub) ? tub : null;
        }

        [HarmonyPatch(typeof(CookingStation), "Awake")]
        private static class OvenRegister { private static void Postfix(CookingStation __instance) { Register(__instance); } }
        [HarmonyPatch(typeof(Smelter), "Awake")]
        private static class TubRegister { private static void Postfix(Smelter __instance) { Register(__instance); } }

        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        private static class Hover
        {
            private static void Postfix(Switch __instance, ref string __result)
            {
                var target = FuelTarget(__instance);
                if (!target || !Supplier(target) || string.IsNullOrEmpty(__result)) return;
                bool disabled = target.GetComponent<ZNetView>().GetZDO().GetBool(Privozo.DisabledKey);
                // Edits stay inside the first line of the hover text; the status goes before that
                // line's last closing parenthesis, and the hint goes at its end.
                int line = __result.IndexOf('\n'); if (line < 0) line = __result.Length;
                int close = __result.LastIndexOf(')', line - 1, line);
                if (!disabled && close >= 0) __result = __result.Insert(close, " " + L10n.Status(0));
                line = __result.IndexOf('\n'); if (line < 0) line = __result.Length;
                __result = __result.Insert(line, L10n.Hint(disabled));
            }
        }

        [HarmonyPatch(typeof(Switch), nameof(Switch.Interact))]
        private static class Toggle
        {
            private static bool Prefix(Switch __instance, bool hold, bool alt, ref bool __result)
            {
                var target = FuelTarget(__instance);
                // Plain interactions and switches with no supplied station fall through to the
                // game's normal handling.
                if (!alt || !target || !Supplier(target)) return true;
                __result = false;
                if (!hold)
                {
                    var view = target.GetComponent<ZNetView>();
                    // Claims ownership if the ZDO has none, so the RPC has a recipient to flip the
                    // flag.
                    if (!view.HasOwner()) view.ClaimOwnership();
                    view.InvokeRPC(Privozo.ToggleRpc);
                    __result = true;
                }
                // The original Interact is skipped for alt presses, and holding alt does nothing.
                return false;
            }
        }
    }
}
