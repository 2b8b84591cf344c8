/*
 * Decision helpers for the fueling code: which prefabs each supplier kind may feed with which
 * fuels, how stored items match a required fuel, display names, wood order, hover-text placement,
 * and the arithmetic for free space and hourly burn.
 */
using System;

namespace NorleMex
{
    internal static class Rules
    {
        internal const float RangeSquared = 144f;

        internal static float RadiusSquared(float radius)
        {
            return radius * radius;
        }

        /// <summary>
        /// Puts the status and the hint into the second line of a hover text. The status goes just
        /// before the last ')' on that line, or at the line's end, after skipping any spaces there;
        /// the hint goes at the line's end. Example: "A\nB (1/6)" with status "on" becomes "A\nB
        /// (1/6 on)", followed by the hint. A single-line text gets both appended, with a space
        /// before the status.
        /// </summary>
        internal static string InsertFuelStatus(string hover, string status, string hint = "")
        {
            int start = hover.IndexOf('\n');
            int finish = start < 0 ? -1 : hover.IndexOf('\n', start + 1);
            if (start < 0) return hover + (status.Length > 0 ? " " + status : "") + hint;
            int end = finish < 0 ? hover.Length : finish;
            // Searches backward from the end of the second line down to its newline, so a ')' on
            // any other line is ignored.
            int open = hover.LastIndexOf(')', end - 1, end - start);
            if (status.Length > 0)
            {
                int index = open >= 0 ? open : end;
                while (index > start && hover[index - 1] == ' ') index--;
                string segment = " " + status;
                hover = hover.Insert(index, segment);
                // end moves by the inserted length, so the hint still lands at the end of the
                // second line.
                end += segment.Length;
            }
            return hover.Insert(end, hint);
        }

        internal static bool IsSupportedFire(string prefab)
        {
            return prefab == "fire_pit" || prefab == "fire_pit_iron" || prefab == "hearth" || prefab == "bonfire";
        }

        internal static bool CanFuelStation(string prefab, string fuel)
        {
            return (prefab == "piece_oven" || prefab == "piece_bathtub") && fuel == "Wood";
        }

        internal static bool IsWood(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab && IsWoodName(item.m_dropPrefab.name);
        }

        internal static bool IsWoodName(string name)
        {
            return name == "Wood" || name == "RoundLog" || name == "FineWood";
        }

        /// <summary>
        /// A supported fire counts as feedable when its required fuel is any of the three wood
        /// names.
        /// </summary>
        internal static bool CanFuel(string prefab, string requiredFuel)
        {
            return IsSupportedFire(prefab) && IsWoodName(requiredFuel);
        }

        internal static bool CanLampFuel(string prefab, string requiredFuel)
        {
            if (requiredFuel == "Resin") return prefab == "piece_groundtorch_wood" || prefab == "piece_groundtorch" || prefab == "piece_walltorch" || prefab == "piece_jackoturnip" || prefab == "piece_snowlantern";
            if (requiredFuel == "Guck") return prefab == "piece_groundtorch_green";
            return requiredFuel == "GreydwarfEye" && prefab == "piece_groundtorch_blue";
        }

        internal static bool CanScuttleFuel(string prefab, string fuel)
        {
            if (fuel == "Coal") return prefab == "piece_brazierfloor01" || prefab == "piece_brazierceiling01";
            return fuel == "GreydwarfEye" && prefab == "piece_brazierfloor02";
        }

        internal static string ConnectionName(string prefab, string fallback)
        {
            switch (prefab)
            {
                case "piece_brazierfloor01": return "Standing Brazier";
                case "piece_brazierceiling01": return "Hanging Brazier";
                case "piece_brazierfloor02": return "Standing Blue Brazier";
                case "piece_oven": return "Stone Oven";
                case "piece_bathtub": return "Hot Tub";
                case "fire_pit": return "Camp fire";
                case "fire_pit_iron": return "Iron fire pit";
                case "hearth": return "Hearth";
                case "bonfire": return "Bonfire";
                case "piece_groundtorch_wood": return "Standing Wood Torch";
                case "piece_groundtorch": return "Standing Iron Torch";
                case "piece_groundtorch_blue": return "Standing Blue Torch";
                case "piece_groundtorch_green": return "Standing Green Torch";
                case "piece_walltorch": return "Sconce";
                case "piece_jackoturnip": return "Jack-o-turnip";
                case "piece_snowlantern": return "Snow lantern";
                default: return fallback;
            }
        }

        /// <summary>
        /// Wood racks accept any wood for any wood requirement. Lamps and scuttles need the stored
        /// item to equal the required fuel exactly, and only fuels from their own set.
        /// </summary>
        internal static bool CanConsumeFuel(int kind, string required, string stored)
        {
            if (kind == 0) return IsWoodName(required) && IsWoodName(stored);
            if (string.IsNullOrEmpty(required) || required != stored) return false;
            if (kind == 1) return required == "Resin" || required == "Guck" || required == "GreydwarfEye";
            return kind == 2 && (required == "Coal" || required == "GreydwarfEye");
        }

        /// <summary>
        /// Lower values sort first, so TakeWood uses Wood, then RoundLog, then anything else.
        /// </summary>
        internal static int WoodPriority(ItemDrop.ItemData item)
        {
            return item.m_dropPrefab.name == "Wood" ? 0 : item.m_dropPrefab.name == "RoundLog" ? 1 : 2;
        }

        /// <summary>
        /// Returns whole free units, rounded down, treating negative fill as empty; non-finite
        /// input gives 0. Example: capacity 10 with fuel 3.4 gives 6.
        /// </summary>
        internal static int Room(float capacity, float current)
        {
            if (float.IsNaN(capacity) || float.IsNaN(current) || float.IsInfinity(capacity) || float.IsInfinity(current)) return 0;
            return Math.Max(0, (int)Math.Floor(capacity - Math.Max(0f, current)));
        }

        internal static float HourlyRate(float secondsPerFuel)
        {
            // The negated comparison rejects NaN as well as zero and negative values. Example:
            // 5000 seconds per fuel gives 0.72 per hour.
            if (!(secondsPerFuel > 0f) || float.IsInfinity(secondsPerFuel)) return 0f;
            return 3600f / secondsPerFuel;
        }
    }
}
