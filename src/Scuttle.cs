/*
 * Adds a scuttle brazier build piece whose menu visibility and fuel radius come from local config,
 * or from the server's values once a client has synced. Build clones the plugin's base prefab,
 * strips its children, and gives it a model, recipe, icon, collider and fragments. AddToHammer
 * adds or removes the piece from the hammer's build table, and Apply reruns that whenever local
 * settings or synced server values change. A routed RPC pair lets the server send its values, and
 * clients accept them only from the server peer.
 */
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorleMex
{
    internal static class Scuttle
    {
        internal static GameObject Prefab;
        private static ConfigEntry<bool> menu;
        private static ConfigEntry<float> radius;
        /// <summary>
        /// Reset on every new ZRoutedRpc, so values from a previous server never carry into the
        /// next session.
        /// </summary>
        private static bool synced, serverMenu;
        private static float serverRadius;

        internal static bool Configured { get { return radius != null; } }

        internal static void Configure(ConfigFile config)
        {
            menu = config.Bind("Brazier Scuttle", "Show in build menu", true, L10n.Text("cfg_show_desc"));
            radius = config.Bind("Brazier Scuttle", "Fuel radius", 12f,
                new ConfigDescription(L10n.Text("cfg_radius_desc"), new AcceptableValueRange<float>(1f, 128f)));
            // Either setting change re-applies at once; on a synced client the visible values
            // still come from the server.
            menu.SettingChanged += delegate { Apply(); };
            radius.SettingChanged += delegate { Apply(); };
        }

        private static void Apply()
        {
            L10n.Refresh();
            AddToHammer(ObjectDB.instance);
            if (Prefab) Prefab.GetComponent<Piece>().m_description = "$iaf_desc_scuttle";
            // Rebuilds the player's placeable list through reflection so a menu change shows
            // without reopening the hammer.
            if (Player.m_localPlayer) AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(Player.m_localPlayer, null);
        }

        /// <summary>
        /// False only on a client that has not yet received the server's config.
        /// </summary>
        internal static bool Ready { get { return !ZNet.instance || ZNet.instance.IsServer() || synced; } }
        internal static float Radius { get { return synced ? serverRadius : radius.Value; } }

        internal static void Build(ZNetScene scene, GameObject bronze)
        {
            Prefab = Object.Instantiate(Plugin.Prefab, Plugin.Root.transform);
            Prefab.name = "piece_iaf_brazier_scuttle";
            // Children are copied to an array first because destroying them while enumerating the
            // transform would disturb the iteration.
            foreach (Transform child in Prefab.transform.Cast<Transform>().ToArray()) Object.DestroyImmediate(child.gameObject);

            var privozo = Prefab.GetComponent<Privozo>();
            privozo.IsLamp = false;
            privozo.IsScuttle = true;
            GameObject coal = scene.m_prefabs.Find(p => p && p.name == "Coal");
            GameObject barrel = scene.m_prefabs.Find(p => p && p.name == "piece_chest_barrel");
            GameObject fragment = ScuttleModel.Create(Prefab.transform, bronze, barrel, coal);

            var piece = Prefab.GetComponent<Piece>();
            piece.m_name = "$iaf_scuttle";
            piece.m_description = "$iaf_desc_scuttle";
            string[] names = { "Bronze", "Iron", "Coal" };
            int[] amounts = { 4, 2, 25 };
            // Each name is paired with the amount at the same index, giving 4 Bronze, 2 Iron and
            // 25 Coal, all recovered on deconstruction.
            piece.m_resources = names.Select((name, i) => new Piece.Requirement
            {
                m_resItem = scene.m_prefabs.Find(p => p && p.name == name).GetComponent<ItemDrop>(),
                m_amount = amounts[i], m_amountPerLevel = 0, m_recover = true
            }).ToArray();
            using (Stream icon = typeof(Plugin).Assembly.GetManifestResourceStream("IAF.ScuttleIcon.png"))
            using (var bytes = new MemoryStream())
            {
                if (icon == null) throw new System.InvalidOperationException("Scuttle icon missing.");
                icon.CopyTo(bytes);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The last argument marks the texture non-readable after upload, which frees its
                // CPU-side copy.
                if (!ImageConversion.LoadImage(texture, bytes.ToArray(), true)) throw new System.InvalidOperationException("Scuttle icon decode failed.");
                texture.filterMode = FilterMode.Bilinear;
                texture.wrapMode = TextureWrapMode.Clamp;
                piece.m_icon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            }
            Prefab.GetComponent<Container>().m_name = piece.m_name;
            var collider = Prefab.GetComponent<BoxCollider>();
            collider.center = new Vector3(0f, 0.4f, 0f);
            collider.size = new Vector3(0.85f, 0.8f, 0.85f);
            Prefab.GetComponent<WearNTear>().m_fragmentRoots = new[] { fragment };
        }

        internal static void AddToHammer(ObjectDB db)
        {
            if (!db || !Prefab) return;
            GameObject hammer = db.GetItemPrefab("Hammer");
            if (!hammer) return;
            PieceTable table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (!table) return;
            bool show = synced ? serverMenu : menu.Value;
            Prefab.GetComponent<Piece>().m_enabled = show;
            // Contains avoids adding the piece twice when settings change repeatedly.
            if (show && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
            if (!show) table.m_pieces.Remove(Prefab);
        }

        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, typeof(bool))]
        private static class Network
        {
            private static void Postfix(ZRoutedRpc __instance)
            {
                synced = false;
                __instance.Register("IAF_RequestScuttle", new System.Action<long>(sender =>
                {
                    // Only the server answers, and it sends its own local values back to the
                    // requesting peer.
                    if (ZNet.instance && ZNet.instance.IsServer()) __instance.InvokeRoutedRPC(sender, "IAF_ScuttleConfig", menu.Value, radius.Value);
                }));
                __instance.Register("IAF_ScuttleConfig", new System.Action<long, bool, float>((sender, enabled, range) =>
                {
                    if (!ZNet.instance || ZNet.instance.IsServer()) return;
                    var server = ZNet.instance.GetServerPeer();
                    // Values from anyone but the server peer, and non-finite radii, are dropped;
                    // valid radii are clamped to the same 1 to 128 range as the config.
                    if (server == null || server.m_uid != sender || float.IsNaN(range) || float.IsInfinity(range)) return;
                    range = Mathf.Clamp(range, 1f, 128f);
                    // Apply runs on the first sync and on later syncs only when a value differs.
                    bool changed = !synced || serverMenu != enabled || serverRadius != range;
                    serverMenu = enabled;
                    serverRadius = range;
                    synced = true;
                    if (changed) Apply();
                }));
            }
        }
    }
}
