/*
 * Automatically refuels nearby player-built fireplaces from the inventory of a supplier piece of
 * one of three kinds: a wood rack, a lamp barrel or a brazier scuttle. Each enabled supplier
 * registers itself in a static set. A shared fireplace list is rediscovered at most every five
 * seconds and sorted emptiest first, and each fireplace is matched to its nearest live supplier of
 * the matching kind, with the result cached per fireplace. Every five seconds the owning client's
 * supplier scans that list, claims ownership of each target it feeds, lets the fire settle, then
 * moves whole fuel units across. If a transfer throws, the fuel and the inventory are rolled back.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace NorleMex
{
    /// <summary>The supplier kinds that Privozo.Kind names.</summary>
    internal static class Kind { internal const int Wood = 0; }

    /// <summary>
    /// Component on a supplier piece; IsLamp and IsScuttle select its kind, and with neither set it
    /// acts as a wood rack.
    /// </summary>
    public sealed class Privozo : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled suppliers, filled in OnEnable and emptied in OnDisable; Nearest
        /// searches only this set.
        /// </summary>
        private static readonly HashSet<Privozo> Stacks = new HashSet<Privozo>();
        /// <summary>
        /// Game methods reached by reflection: Scan calls the container's change check before
        /// reading its inventory, and the fireplace's update before reading its fuel.
        /// </summary>
        private static readonly MethodInfo Refresh = AccessTools.Method(typeof(Container), "CheckForChanges");
        private static readonly MethodInfo SettleFire = AccessTools.Method(typeof(Fireplace), "UpdateFireplace");
        /// <summary>
        /// Shared fireplace snapshot returned by Targets; it starts as an empty array, so callers
        /// get an array before the first discovery.
        /// </summary>
        private static Fireplace[] fires = new Fireplace[0];
        /// <summary>
        /// Maps each fireplace to its chosen supplier, with null meaning none. It is cleared when a
        /// supplier is enabled or disabled, when a radius changes, and when Targets rediscovers
        /// fireplaces, because any of these can change which supplier is nearest.
        /// </summary>
        private static readonly Dictionary<Fireplace, Privozo> suppliers = new Dictionary<Fireplace, Privozo>();

        /// <summary>
        /// ZDO flag on a target; while it is set, CanSupply and OwnTarget refuse the target and
        /// Connections leaves it out.
        /// </summary>
        internal const string DisabledKey = "privozo_auto_fuel_disabled";
        internal const string ToggleRpc = "Privozo_ToggleAutoFuel";
        public bool IsLamp;
        public bool IsScuttle;
        /// <summary>
        /// Kind codes used throughout: 2 for scuttle, 1 for lamp and 0 for wood; the scuttle code
        /// wins if both flags are set.
        /// </summary>
        internal int Kind { get { return IsScuttle ? 2 : IsLamp ? 1 : 0; } }
        internal string DisplayName { get { return IsScuttle ? "Brazier Scuttle" : IsLamp ? "Lamplighter's Barrel" : "Firewood Rack"; } }
        /// <summary>
        /// Hourly consumption per fuel name, rebuilt by Connections; only non-wood suppliers add to
        /// it.
        /// </summary>
        internal readonly Dictionary<string, float> Rates = new Dictionary<string, float>();
        /// <summary>
        /// ZDO keys for the saved axe bytes and for the flag that lets ReturnAxe drop the axe only
        /// once.
        /// </summary>
        const string AxeKey = "privozo_axe";
        const string ReturnedKey = "privozo_axe_returned";

        private static float nextDiscovery;
        private Container container;
        private ZNetView view;
        private float nextScan;
        /// <summary>
        /// Maps a target's ZDO id to the unscaled time before which OwnTarget keeps refusing it
        /// after claiming ownership.
        /// </summary>
        private readonly Dictionary<ZDOID, float> ownershipSettling = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Radii in use when the cache was last filled, packed as (wood, lamp, scuttle) so that any
        /// change to them clears the cache.
        /// </summary>
        private static Vector3 supplierRadii;

        /// <summary>
        /// Runs when the piece is destroyed, and only the ZDO owner acts; the returned flag
        /// prevents a second drop. The saved bytes are loaded into a temporary 1x1 inventory, and
        /// its single item is dropped 0.7 units above the piece; a package that yields no item
        /// throws.
        /// </summary>
        private void ReturnAxe()
        {
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(ReturnedKey)) return;
            byte[] saved = zdo.GetByteArray(AxeKey);
            if (saved == null || saved.Length == 0) return;

            var package = new ZPackage(saved);
            Inventory inventory = new Inventory("Privozo axe", null, 1, 1);
            inventory.Load(package);
            ItemDrop.ItemData axe = inventory.GetAllItems().FirstOrDefault();
            if (axe == null) throw new InvalidOperationException("Privozo: saved axe could not be restored.");
            ItemDrop.DropItem(axe, 1, transform.position + Vector3.up * 0.7f, Quaternion.identity);
            zdo.Set(ReturnedKey, true);
        }

        private void Awake()
        {
            container = GetComponent<Container>();
            view = GetComponent<ZNetView>();
            if (GetComponent<WearNTear>() is WearNTear worn)
                worn.m_onDestroyed += ReturnAxe;
        }

        private void OnEnable()
        {
            Stacks.Add(this);
            suppliers.Clear();
            // The first scan falls at a random point within five seconds, so suppliers loaded
            // together do not all scan in the same frame.
            nextScan = Time.unscaledTime + UnityEngine.Random.Range(0f, 5f);
        }

        private void OnDisable() { Stacks.Remove(this); suppliers.Clear(); }

        private static bool Live(Privozo stack)
        {
            return stack && stack.view && stack.view.IsValid() && stack.container && stack.container.GetInventory() != null;
        }

        /// <summary>
        /// True when Supplier finds a supplier, through Unity's object-to-bool conversion.
        /// </summary>
        internal static bool InRange(Fireplace fire) { return Supplier(fire); }

        /// <summary>
        /// Until the config and scuttle settings are ready, this computes the answer without
        /// caching it. After that it refreshes the fireplace list, which may clear the cache. It
        /// returns a cached answer if that answer is null or still live, and otherwise recomputes
        /// and stores it.
        /// </summary>
        internal static Privozo Supplier(Fireplace fire)
        {
            if (!fire || !Plugin.ConfigReady || !Scuttle.Ready) return ComputeSupplier(fire);
            fires = Targets();
            Vector3 radii = new Vector3(Plugin.Radius, Plugin.LampRadius, Scuttle.Radius);
            if (supplierRadii != radii)
            {
                suppliers.Clear();
                supplierRadii = radii;
            }
            Privozo cached;
            if (suppliers.TryGetValue(fire, out cached) && (!cached || Live(cached))) return cached;
            return suppliers[fire] = ComputeSupplier(fire);
        }

        /// <summary>
        /// Accepts only refillable fires with finite fuel and a fuel item that some supplier kind
        /// may feed, on pieces placed by a player. The kind is chosen scuttle first, then lamp,
        /// then wood.
        /// </summary>
        private static Privozo ComputeSupplier(Fireplace fire)
        {
            if (!fire || !fire.m_canRefill ||
                fire.m_infiniteFuel || !fire.m_fuelItem ||
                (!Rules.CanFuel(Utils.GetPrefabName(fire.gameObject), fire.m_fuelItem.name) &&
                 !Rules.CanLampFuel(Utils.GetPrefabName(fire.gameObject), fire.m_fuelItem.name) &&
                 !Rules.CanScuttleFuel(Utils.GetPrefabName(fire.gameObject), fire.m_fuelItem.name)))
                return null;
            var sourceView = fire.GetComponent<ZNetView>();
            var piece = fire.GetComponent<Piece>();
            if (!sourceView || !sourceView.IsValid() || !piece || !piece.IsPlacedByPlayer()) return null;
            return Nearest(fire.transform.position, Rules.CanScuttleFuel(Utils.GetPrefabName(fire.gameObject), fire.m_fuelItem.name) ? 2 :
                Rules.CanLampFuel(Utils.GetPrefabName(fire.gameObject), fire.m_fuelItem.name) ? 1 : 0);
        }

        internal static Privozo Nearest(Vector3 position, bool lamp) { return Nearest(position, lamp ? 1 : 0); }

        /// <summary>
        /// Picks the closest live supplier of the given kind by squared distance. The bound starts
        /// at the radius squared, so a supplier exactly on the edge still qualifies. Ties go to the
        /// ordinally smaller ZDO id string, so every client picks the same supplier. Example: with
        /// radius 10 the bound is 100, and two stacks both at squared distance 49 are settled by
        /// their ids.
        /// </summary>
        internal static Privozo Nearest(Vector3 position, int kind)
        {
            if (!Plugin.ConfigReady || kind == 2 && !Scuttle.Ready) return null;
            Privozo best = null;
            float bestDistance = Rules.RadiusSquared(kind == 2 ? Scuttle.Radius : kind == 1 ? Plugin.LampRadius : Plugin.Radius);
            foreach (Privozo stack in Stacks)
            {
                if (!stack || stack.Kind != kind || !Live(stack)) continue;
                float distance = (stack.transform.position - position).sqrMagnitude;
                if (distance > bestDistance) continue;
                if (!best || distance != bestDistance || string.CompareOrdinal(stack.view.GetZDO().m_uid.ToString(), best.view.GetZDO().m_uid.ToString()) < 0) { best = stack; bestDistance = distance; }
            }
            return best;
        }

        /// <summary>
        /// Tallies, by display name, the enabled fireplaces this supplier feeds. A fire adds to the
        /// hourly total only while it is burning with state 1; a fire with m_secPerFuel of 5000
        /// adds 0.72 per hour. Entries from ExtraWoodTargets are merged last.
        /// </summary>
        internal SortedDictionary<string, int> Connections(out float woodPerHour, bool localize = true)
        {
            // Rates restarts from zero with every non-wood fuel key present, so the += below
            // always finds its entry.
            woodPerHour = 0f; Rates.Clear(); Rates["Coal"] = Rates["Resin"] = Rates["Guck"] = Rates["GreydwarfEye"] = 0f;
            var counted = new SortedDictionary<string, int>();
            foreach (Fireplace fire in Targets())
            {
                if (Supplier(fire) != this || fire.GetComponent<ZNetView>().GetZDO().GetBool(DisabledKey)) continue;
                string name = Localization.instance != null ? Localization.instance.Localize(fire.m_name) : fire.m_name;
                // When localize is true the translated name is used; otherwise the fixed English
                // name from Rules.
                name = localize ? L10n.ConnectionName(Utils.GetPrefabName(fire.gameObject), name) : Rules.ConnectionName(Utils.GetPrefabName(fire.gameObject), name);
                if (!counted.ContainsKey(name)) counted[name] = 0;
                counted[name]++;
                if (fire.IsBurning() && fire.GetComponent<ZNetView>().GetZDO().GetInt("state", 1) == 1)
                {
                    float rate = Rules.HourlyRate(fire.m_secPerFuel);
                    woodPerHour += rate;
                    if (Kind != 0) Rates[fire.m_fuelItem.name] += rate;
                }
            }
            ExtraWoodTargets.Connections(this, counted, ref woodPerHour, localize);
            return counted;
        }

        /// <summary>
        /// True only when the target is a valid, player-placed, enabled piece whose supplier is
        /// this one, this client owns the supplier, and the container is not in use. Scan calls it
        /// again after each step, because ownership and use can change in between.
        /// </summary>
        private bool CanSupply(Component target, out ZNetView targetView)
        {
            targetView = target.GetComponent<ZNetView>(); var piece = target.GetComponent<Piece>();
            return targetView && targetView.IsValid() && piece && piece.IsPlacedByPlayer() && !targetView.GetZDO().GetBool(DisabledKey) &&
                Supplier(target as Fireplace) == this && view.IsOwner() &&
                !container.IsInUse();
        }

        /// <summary>
        /// Gives a newly claimed target time to settle. The first call on an unowned target claims
        /// it, starts a five-second wait and returns false, and calls during the wait also return
        /// false. After the wait the entry is dropped and the usual checks decide. An already-owned
        /// target with no pending wait passes at once.
        /// </summary>
        internal bool OwnTarget(ZNetView target)
        {
            ZDOID key = target.GetZDO().m_uid;
            if (!target.IsOwner())
            {
                target.ClaimOwnership();
                ownershipSettling[key] = Time.unscaledTime + 5f;
                return false;
            }
            float settlingUntil;
            if (ownershipSettling.TryGetValue(key, out settlingUntil))
            {
                if (Time.unscaledTime < settlingUntil) return false;
                ownershipSettling.Remove(key);
            }
            return target.IsOwner() && view.IsOwner() && !container.IsInUse() && !target.GetZDO().GetBool(DisabledKey);
        }

        /// <summary>
        /// Removes up to wanted units of wood: plain Wood first, then RoundLog, then FineWood. It
        /// iterates over a copied list, so removing items does not disturb the loop. Example:
        /// wanted 6 with 4 Wood and 5 RoundLog takes 4 Wood and 2 RoundLog; cheated is set if any
        /// removed stack was flagged.
        /// </summary>
        internal int TakeWood(int wanted, out bool cheated)
        {
            cheated = false; int taken = 0; Inventory inventory = container.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => Rules.IsWood(i) && Rules.CanConsumeFuel(0, "Wood", i.m_dropPrefab.name)).OrderBy(Rules.WoodPriority).ToList())
            {
                int remove = Math.Min(item.m_stack, wanted - taken);
                if (remove > 0 && inventory.RemoveItem(item, remove)) { taken += remove; cheated |= item.m_cheated; }
                if (taken >= wanted) break;
            }
            return taken;
        }

        private void Update()
        {
            // The next scan time advances before the ownership and use checks, so a skipped scan
            // still waits five seconds.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 5f;
            if (!Live(this) || !view.IsOwner()) return;
            if (container.IsInUse()) return;
            // Errors are logged instead of thrown, so one failed scan does not stop later ones.
            try { Scan(); }
            catch (Exception error) { Plugin.Log.LogError("Privozo fueling scan failed: " + error); }
        }

        /// <summary>
        /// Rebuilds the list at most every five seconds, sorted ascending by stored fuel, so
        /// emptier fires are served first within a scan; a rebuild also clears the supplier cache.
        /// </summary>
        internal static Fireplace[] Targets()
        {
            if (Time.unscaledTime >= nextDiscovery)
            {
                fires = UnityEngine.Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Where(f => f && f.GetComponent<ZNetView>() && f.GetComponent<ZNetView>().IsValid()).OrderBy(f => f.GetComponent<ZNetView>().GetZDO().GetFloat("fuel")).ToArray();
                nextDiscovery = Time.unscaledTime + 5f; suppliers.Clear();
            }
            return fires;
        }

        private void Scan()
        {
            Targets();
            Refresh.Invoke(container, null);
            // Stops unless the container holds a usable fuel: Coal or GreydwarfEye for a scuttle,
            // Resin, Guck or GreydwarfEye for a lamp, or any wood for a rack.
            bool hasFuel = container.GetInventory().GetAllItems().Any(i => Kind != 0 ? i.m_dropPrefab && (IsScuttle ? i.m_dropPrefab.name == "Coal" || i.m_dropPrefab.name == "GreydwarfEye" : i.m_dropPrefab.name == "Resin" || i.m_dropPrefab.name == "Guck" || i.m_dropPrefab.name == "GreydwarfEye") : Rules.IsWood(i));
            if (!hasFuel) return;
            ExtraWoodTargets.Fill(this);
            foreach (Fireplace fire in fires)
            {
                // Cheap filters come first; this room check uses the fuel value read before
                // ownership is taken.
                if (!fire || Supplier(fire) != this || !CanSupply(fire, out ZNetView targetView) || Rules.Room(fire.m_maxFuel, targetView.GetZDO().GetFloat("fuel")) == 0) continue;
                if (!OwnTarget(targetView)) continue;
                if (!CanSupply(fire, out targetView)) continue;
                // The fireplace's own update runs before the fuel is reread, so the room computed
                // below reflects fuel it has already burned.
                SettleFire.Invoke(fire, null);

                if (!CanSupply(fire, out targetView) || !targetView.IsOwner()) continue;
                long now = ZNet.instance.GetTime().Ticks;
                long last = targetView.GetZDO().GetLong("iaf_last_fuel_transfer");
                // Allows at most one transfer per target every m_secPerFuel seconds of game time,
                // and ignores a timestamp that is ahead of now. Example: with m_secPerFuel 5000, a
                // transfer 3000 seconds ago means this target is skipped.
                if (last > 0L && now >= last && (now - last) / (double)TimeSpan.TicksPerSecond < fire.m_secPerFuel) continue;
                float fuel = targetView.GetZDO().GetFloat("fuel");
                int wanted = Rules.Room(fire.m_maxFuel, fuel);
                if (wanted == 0) continue;

                // The inventory is saved before anything is removed, so the catch block can
                // restore it exactly.
                var backup = new ZPackage();
                container.GetInventory().Save(backup);
                int took = 0;
                Diagnostics.Context = "fuel:" + Diagnostics.Id(this) + "->" + Diagnostics.Id(fire);
                try
                {
                    // Lamps and scuttles take only the exact fuel the fire requires; racks take
                    // any wood.
                    took = Kind != 0 ? TakeMatchingFuel(fire.m_fuelItem.name, wanted) : TakeWood(wanted, out bool _);
                    // The finally block still resets the diagnostics context when this continue
                    // runs.
                    if (took == 0) continue;
                    if (!targetView.IsOwner() || !view.IsOwner()) throw new InvalidOperationException("Fuel transfer ownership changed.");
                    targetView.GetZDO().Set(ZDOVars.s_fuel, fuel + took);
                    var readback = targetView.GetZDO();
                    // Reading the value back confirms the write held before the timestamp is set;
                    // a difference over 0.001 triggers the rollback.
                    if (Math.Abs(readback.GetFloat(ZDOVars.s_fuel) - (fuel + took)) > 0.001f) throw new InvalidOperationException("Fuel deposit was not retained.");
                    targetView.GetZDO().Set("iaf_last_fuel_transfer", now);
                    Diagnostics.Transfer(this, fire, fire.m_fuelItem.name, took, fuel, fuel + took, fire.m_secPerFuel);
                    Plugin.Log.LogInfo("Fuel transfer: " + DisplayName + " -> " + Utils.GetPrefabName(fire.gameObject) + " " + targetView.GetZDO().m_uid + ": " + took + " " + fire.m_fuelItem.name + ", fuel " + fuel.ToString("0.###") + " -> " + (fuel + took).ToString("0.###"));
                }
                catch (Exception error)
                {
                    // The fuel is restored to its pre-transfer value only while this client still
                    // owns the target.
                    if (targetView && targetView.IsValid() && targetView.IsOwner()) targetView.GetZDO().Set(ZDOVars.s_fuel, fuel);
                    container.GetInventory().Load(new ZPackage(backup.GetArray()));
                    Plugin.Log.LogError("Fuel transfer rolled back; inventory restored: " + error); Diagnostics.Write(true, "transfer_rollback", fire, "supplier", Diagnostics.Id(this), "error", error.ToString());
                }
                finally
                {
                    Diagnostics.Context = "unattributed";
                }
            }
        }

        /// <summary>
        /// Works like TakeWood, but only on items CanConsumeFuel accepts for this kind and the
        /// fire's fuel, in inventory order, and without tracking cheated items.
        /// </summary>
        private int TakeMatchingFuel(string required, int wanted)
        {
            int taken = 0; Inventory inventory = container.GetInventory();
            foreach (ItemDrop.ItemData item in inventory.GetAllItems().Where(i => i.m_dropPrefab && Rules.CanConsumeFuel(Kind, required, i.m_dropPrefab.name)).ToList())
            {
                int remove = Math.Min(item.m_stack, wanted - taken);
                if (remove > 0 && inventory.RemoveItem(item, remove)) taken += remove;
                if (taken >= wanted) break;
            }
            return taken;
        }
    }
}
