/*
 * Watches one container while diagnostics are enabled: at most once per second of unscaled time it
 * polls the container for changes in owner, in use and item contents, and every 30 seconds it logs
 * the container's connections. The first poll that finds a valid view and inventory records a
 * baseline, subscribes Changed to the inventory's m_onChanged and registers the component in
 * Diagnostics.Containers under that inventory. OnDisable undoes all three. InventoryMoveAudit
 * patches Inventory moves, snapshots both inventories before the call when either one is
 * registered, and logs the before and after state once the call ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace NorleMex;

public sealed class FuelerAudit : MonoBehaviour
{
    /// <summary>
    /// AccessTools.Field yields null when the field is absent, which is why Changed checks Loading
    /// before reading it.
    /// </summary>
    static readonly FieldInfo Loading = AccessTools.Field(typeof(Container), "m_loading");
    Container container;
    ZNetView view;
    string previous;
    long owner;
    bool open;
    float next;
    float nextConnections;
    string connections;
    bool attached;
    Dictionary<string, int> previousCounts;

    /// <summary>
    /// Adds up stacks by drop prefab name, or by shared name when there is no prefab, plus quality.
    /// Two stacks of 5 and 3 under the key X:q2 give X:q2 = 8.
    /// </summary>
    Dictionary<string, int> Counts() => container.GetInventory().GetAllItems()
        .GroupBy(i => (i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) + ":q" + i.m_quality)
        .ToDictionary(g => g.Key, g => g.Sum(i => i.m_stack));
    void Update()
    {
        // Unity calls Update every frame, so a failure is logged as a warning and Update simply
        // runs again next frame.
        try { Observe(); } catch (Exception error)
        { Plugin.Log.LogWarning("Fueler audit observation failed (gameplay continues): " + error.Message); }
    }

    void Observe()
    {
        if (Diagnostics.Enabled == null || !Diagnostics.Enabled.Value || Time.unscaledTime < next) return;
        // The timer moves forward before the component checks below, so a view or container that
        // is missing is looked up again at most once per second.
        next = Time.unscaledTime + 1;
        if (!view) view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        if (!container) container = GetComponent<Container>();
        if (!container || container.GetInventory() == null) return;
        // Runs again only after OnDisable clears attached. The baseline is taken before
        // subscribing, so the first Changed compares against it.
        if (!attached)
        {
            previous = Diagnostics.Items(container.GetInventory());
            owner = view.GetZDO().GetOwner();
            open = container.IsInUse();
            previousCounts = Counts();
            container.GetInventory().m_onChanged += Changed;
            attached = true;
            Diagnostics.Containers[container.GetInventory()] = this;
            Diagnostics.Write(false, "container_observed", this, "type",
                GetComponent<Privozo>().DisplayName, "owner", owner, "items", previous,
                "revision", view.GetZDO().DataRevision);
        }
        long currentOwner = view.GetZDO().GetOwner(); bool currentOpen = container.IsInUse();
        // Logs only on a difference. The stored values are then overwritten, so each change is
        // reported once.
        if (owner != currentOwner || open != currentOpen)
            Diagnostics.Write(false, "ownership_or_use_change", this,
                "old_owner", owner, "owner", currentOwner, "was_open", open, "open", currentOpen);
        owner = currentOwner; open = currentOpen;
        // Called on every poll as well as from the event. Changed returns early when the item
        // string is unchanged, so a change is still caught if the event never fires.
        Changed();
        if (Time.unscaledTime >= nextConnections)
        {
            nextConnections = Time.unscaledTime + 30;
            var fueler = GetComponent<Privozo>();
            var links = fueler.Connections(out float rate, false);
            string value = string.Join(";", links.Select(p => p.Key + ":" + p.Value).ToArray());
            // connections starts as null, so the first report after the component is created is
            // always connections_changed. Later reports are heartbeats unless the joined string
            // differs.
            Diagnostics.Write(true, value == connections ? "connection_heartbeat" : "connections_changed", this,
                "connections", value, "total", links.Values.Sum(), "active_total_rate", rate,
                "owner", owner, "items", Diagnostics.Items(container.GetInventory()));
            connections = value;
        }
    }

    void Changed()
    {
        if (!attached || Diagnostics.Enabled == null || !Diagnostics.Enabled.Value) return;
        try
        {
            string current = Diagnostics.Items(container.GetInventory());
            // When the string is equal, nothing is logged and the baseline stays as it is.
            if (current == previous) return;
            var counts = Counts();
            // The union of keys lets removed items show as negative values, since a missing key
            // reads as 0. For example, old A:q1=10 and new A:q1=4 plus B:q1=2 give A:q1:-6;B:q1:2.
            string delta = string.Join(";", previousCounts.Keys.Union(counts.Keys).Select(k =>
            {
                previousCounts.TryGetValue(k, out int oldStack);
                counts.TryGetValue(k, out int newStack);
                return k + ":" + (newStack - oldStack).ToString(CultureInfo.InvariantCulture);
            }).ToArray());
            Diagnostics.Write(false, "inventory_change", this, "before", previous, "after", current,
                "delta", delta,
                "native_inventory_loading", Loading != null && (bool)Loading.GetValue(container),
                "open", container.IsInUse(), "owner", view.GetZDO().GetOwner(),
                "is_owner", view.IsOwner(), "revision", view.GetZDO().DataRevision,
                "interpretation", Diagnostics.Context.StartsWith("fuel:") ?
                    "Mod fuel withdrawal" : "Observed change; correlate with inventory_move events, otherwise cause unconfirmed");
            // The baseline is updated only after a successful Write. If Write throws, the next
            // call diffs against the older snapshot again.
            previous = current;
            previousCounts = counts;
        }
        catch (Exception e) { Plugin.Log.LogWarning("Inventory audit failed: " + e.Message); }
    }

    void OnDisable()
    {
        // The handler is removed only when attached. Clearing attached afterwards makes a later
        // Observe re-register and take a new baseline.
        if (attached && container && container.GetInventory() != null) container.GetInventory().m_onChanged -= Changed;
        if (container && container.GetInventory() != null) Diagnostics.Containers.Remove(container.GetInventory());
        if (attached) Diagnostics.Write(false, "container_unloaded_or_disabled", this, "items", previous, "owner", owner);
        attached = false;
    }
}

[HarmonyPatch]
static class InventoryMoveAudit
{
    internal sealed class Move
    {
        internal Inventory source, destination; internal FuelerAudit audit;
        internal string beforeSource, beforeDestination;
    }

    /// <summary>
    /// GetMethods returns only public methods, so every public overload named MoveItemToThis or
    /// MoveAll is patched.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods() =>
        typeof(Inventory).GetMethods()
            .Where(m => m.Name == "MoveItemToThis" || m.Name == "MoveAll").Cast<MethodBase>();

    /// <summary>
    /// The first Inventory argument is taken as the source. The state stays null unless the
    /// destination or the source is registered, and the destination's audit is checked first.
    /// </summary>
    static void Prefix(Inventory __instance, object[] __args, out Move __state)
    {
        __state = null;
        if (Diagnostics.Enabled == null || !Diagnostics.Enabled.Value) return;
        try
        {
            var source = __args.OfType<Inventory>().FirstOrDefault(); if (source == null) return;
            if (!Diagnostics.Containers.TryGetValue(__instance, out FuelerAudit audit))
                if (!Diagnostics.Containers.TryGetValue(source, out audit)) return;
            __state = new Move { source = source, destination = __instance, audit = audit,
                beforeSource = Diagnostics.Items(source), beforeDestination = Diagnostics.Items(__instance) };
        }
        catch (Exception e) { Plugin.Log.LogWarning("Inventory move audit: " + e.Message); }
    }

    /// <summary>
    /// Harmony runs this whether or not the original method threw. Returning __exception unchanged
    /// lets any original exception propagate.
    /// </summary>
    static Exception Finalizer(Move __state, Exception __exception)
    {
        if (__state == null) return __exception; try
        {
            Diagnostics.Containers.TryGetValue(__state.source, out FuelerAudit sourceAudit);
            Diagnostics.Containers.TryGetValue(__state.destination, out FuelerAudit destinationAudit);
            // Inventories that are not registered are labelled as the local player's inventory or
            // as other_inventory.
            bool localSource = Player.m_localPlayer && __state.source == Player.m_localPlayer.GetInventory();
            bool localDestination = Player.m_localPlayer && __state.destination == Player.m_localPlayer.GetInventory();
            Diagnostics.Write(false, "inventory_move", __state.audit,
                "source", sourceAudit ? Diagnostics.Id(sourceAudit) :
                    localSource ? "local_player_inventory" : "other_inventory",
                "destination", destinationAudit ? Diagnostics.Id(destinationAudit) :
                    localDestination ? "local_player_inventory" : "other_inventory",
                "source_before", __state.beforeSource,
                "source_after", Diagnostics.Items(__state.source), "destination_before", __state.beforeDestination,
                "destination_after", Diagnostics.Items(__state.destination),
                "exception", __exception == null ? "" : __exception.Message);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Inventory move audit: " + e.Message); }
        return __exception;
    }
}
