/*
 * A Harmony postfix on the HUD crosshair update turns off wrapping on the hover-name text while it
 * contains the L10n marker. It saves that text object's earlier wrapping and overflow modes in
 * static fields, and restores them once the marker is gone or a different object shows it.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace NorleMex;

/// <summary>Turns off wrapping only for the tooltip that contains a Privozo supplier link.</summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
internal static class FuelHoverLayout
{
    private static TMP_Text? changed;
    private static TextWrappingModes originalWrapping;
    private static TextOverflowModes originalOverflow;

    private static void Postfix(Hud __instance)
    {
        TMP_Text? text = __instance.m_hoverName;
        bool isFuelLink = text && text.text != null && text.text.Contains(L10n.Marker);
        // Restoring before any new capture keeps the saved modes tied to one object.
        if (changed && (!isFuelLink || changed != text))
        {
            changed.textWrappingMode = originalWrapping;
            changed.overflowMode = originalOverflow;
            changed = null;
        }
        if (!isFuelLink) return;
        // The modes are captured only on the first frame for this object, because later frames
        // would otherwise save the NoWrap and Overflow values set below as the originals.
        if (changed != text)
        {
            changed = text;
            originalWrapping = text.textWrappingMode;
            originalOverflow = text.overflowMode;
        }
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;
    }
}
