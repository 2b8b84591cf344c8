// Stand-in for the game's fires and fuel stations: Fireplace burns its fuel over game time; the
// cooking station and smelter hold fuel and take it through their add-fuel Switch.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable { string GetHoverText(); }
public interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); }

public class Fireplace : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Fire";
    public float m_startFuel = 1, m_maxFuel = 10, m_secPerFuel = 3;
    public bool m_canRefill = true, m_infiniteFuel;
    public ItemDrop m_fuelItem;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (!m_nview.IsValid()) return;
        if (m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1) < 0) m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", new Action<long>(RPC_AddFuel));
    }

    /// <summary>
    /// This runs on every frame, unlike the game's fireplace, which calls UpdateFireplace from a
    /// repeating timer; the burn still follows the game time that has passed.
    /// </summary>
    void Update() => UpdateFireplace();

    /// <summary>Burns the fuel for the game time since the last update.</summary>
    void UpdateFireplace()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner()) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.instance.GetTime().Ticks, last = zdo.GetLong("lastTime");
        if (now == last) return;
        zdo.Set("lastTime", now);
        if (last == 0 || !IsBurning() || m_infiniteFuel || m_secPerFuel <= 0) return;
        double seconds = (now - last) / (double)TimeSpan.TicksPerSecond;
        zdo.Set(ZDOVars.s_fuel, Mathf.Clamp(zdo.GetFloat(ZDOVars.s_fuel) - (float)(seconds / m_secPerFuel), 0, m_maxFuel));
    }

    public bool IsBurning() => m_infiniteFuel || m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel) > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!m_nview.IsValid()) return "";
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel);
        return Localization.instance.Localize(m_name + "\n( $piece_fire_fuel " + Math.Ceiling(fuel).ToString(CultureInfo.InvariantCulture) + "/" +
            m_maxFuel.ToString(CultureInfo.InvariantCulture) + " )\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use " + m_fuelItem.m_itemData.m_shared.m_name);
    }

    /// <summary>Adds one fuel item from the user's inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !m_canRefill) return false;
        if (!m_nview.HasOwner()) m_nview.ClaimOwnership();
        return FuelStation.AddFromUser(user, m_fuelItem, m_nview, m_maxFuel);
    }

    void RPC_AddFuel(long sender) => FuelStation.AddOne(m_nview, m_maxFuel);
}

/// <summary>The add-fuel logic that fires, cooking stations and smelters share.</summary>
static class FuelStation
{
    internal static bool AddFromUser(Humanoid user, ItemDrop fuelItem, ZNetView view, float maxFuel)
    {
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        if (!user.GetInventory().HaveItem(fuel)) { user.Message("$msg_outof " + fuel); return false; }
        if (view.GetZDO().GetFloat(ZDOVars.s_fuel) + 1 > maxFuel) { user.Message("$msg_cantaddmore " + fuel); return false; }
        user.GetInventory().RemoveItem(fuel, 1);
        view.InvokeRPC("RPC_AddFuel");
        return true;
    }

    internal static void AddOne(ZNetView view, float maxFuel)
    {
        if (view.IsOwner()) view.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(view.GetZDO().GetFloat(ZDOVars.s_fuel) + 1, 0, maxFuel));
    }

    internal static string Hover(string name, ItemDrop fuelItem, ZNetView view, float maxFuel)
    {
        string fuel = fuelItem.m_itemData.m_shared.m_name;
        return Localization.instance.Localize(name + " (" + fuel + " " + Math.Ceiling(view.GetZDO().GetFloat(ZDOVars.s_fuel)).ToString(CultureInfo.InvariantCulture) + "/" +
            maxFuel.ToString(CultureInfo.InvariantCulture) + ")\n[<color=yellow><b>$KEY_Use</b></color>] $piece_smelter_add " + fuel);
    }

    internal static void Setup(Switch addFuel, ZNetView view, Func<string> hover, ItemDrop fuelItem, float maxFuel)
    {
        if (!view.IsValid()) return;
        addFuel.m_onHover = () => hover();
        addFuel.m_onUse = (caller, user, item) => AddFromUser(user, fuelItem, view, maxFuel);
        view.Register("RPC_AddFuel", sender => AddOne(view, maxFuel));
    }
}

public class Switch : MonoBehaviour, Hoverable, Interactable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_hoverText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => m_onHover != null ? m_onHover() : Localization.instance.Localize(m_hoverText);

    /// <summary>
    /// A held use always fails here, whereas the game's Switch repeats its use while held when it
    /// has a hold repeat interval set, and fails only without one.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
}

public class CookingStation : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_fuelItem;
    public bool m_useFuel = true, m_useFueldWhileEmpty;
    public float m_maxFuel = 10, m_secPerFuel = 5000;
    public Switch m_addFuelSwitch;
    ZNetView m_nview;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addFuelSwitch) FuelStation.Setup(m_addFuelSwitch, m_nview, () => FuelStation.Hover(m_name, m_fuelItem, m_nview, m_maxFuel), m_fuelItem, m_maxFuel);
    }

    /// <summary>The stand-in's slots never hold anything to cook.</summary>
    bool HaveUncookedItem() => false;
}

public class Smelter : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_fuelItem;
    public float m_maxFuel = 10, m_secPerProduct = 5000;
    public int m_fuelPerProduct = 1;
    public Switch m_addWoodSwitch;
    ZNetView m_nview;
    /// <summary>The stand-in has no roof or smoke, so its smoke is never blocked.</summary>
    bool m_blockedSmoke;

    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_addWoodSwitch) FuelStation.Setup(m_addWoodSwitch, m_nview, () => FuelStation.Hover(m_name, m_fuelItem, m_nview, m_maxFuel), m_fuelItem, m_maxFuel);
    }
}
