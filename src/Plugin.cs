/*
 * Builds the fueler pieces for Valheim under BepInEx and hooks them into the game with Harmony
 * patches. Awake binds the config and applies every patch. When ZNetScene first wakes, Build
 * clones vanilla prefabs under an inactive root, and AddToHammer then keeps the hammer's piece
 * table matched to the menu settings. A server or an offline game reads radius and menu values
 * from its local config; a client uses the values its server sends, polling for them every three
 * seconds through RPCs that a ZRoutedRpc constructor patch registers. Further Fireplace patches
 * add a per-fire toggle stored in the fire's ZDO, a status line in its hover text and an alternate
 * interact.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NorleMex
{
    /// <summary>
    /// The same id string names the Harmony instance, so UnpatchAll in OnDestroy removes only the
    /// patches made under this id.
    /// </summary>
    [BepInPlugin("altarel.valheim.immersiveautofuelers", "Immersive Auto Fuelers", "1.1.1")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string PrefabName = "piece_privozo";
        /// <summary>
        /// Awake makes this root inactive and DontDestroyOnLoad. Prefabs instantiated under it
        /// therefore stay inactive in the hierarchy and survive scene loads.
        /// </summary>
        internal static GameObject Root;
        internal static GameObject Prefab;
        internal static BepInEx.Logging.ManualLogSource Log;
        Harmony harmony;
        internal static ConfigEntry<bool> BuildMenu, LampMenu;
        internal static ConfigEntry<float> FuelRadius, LampFuelRadius;
        internal static GameObject LampPrefab;
        /// <summary>
        /// Once a client holds server settings, the server's values win here and in the two
        /// properties below; otherwise the local entry is read.
        /// </summary>
        internal static float LampRadius => hasServerSettings ? serverLampRadius : LampFuelRadius.Value;
        internal static float Radius => hasServerSettings ? serverRadius : FuelRadius.Value;
        static bool MenuEnabled => hasServerSettings ? serverMenu : BuildMenu.Value;
        /// <summary>
        /// True with no network, on the server, or on a client that has received the server's
        /// values at least once.
        /// </summary>
        internal static bool ConfigReady => !ZNet.instance || ZNet.instance.IsServer() || hasServerSettings;
        static bool serverLampMenu;
        static float serverLampRadius;
        /// <summary>
        /// Only the IAF_ConfigV2 handler sets hasServerSettings to true. Leaving the network, or
        /// creating a new ZRoutedRpc, clears it.
        /// </summary>
        static bool serverMenu; static bool hasServerSettings; static float serverRadius;
        /// <summary>
        /// Holds the ZRoutedRpc whose handlers are already registered, so each instance gets them
        /// only once.
        /// </summary>
        static ZRoutedRpc registeredRpc;
        /// <summary>
        /// Both throttle times use unscaled time, so pausing or a changed time scale doesn't delay
        /// the polling.
        /// </summary>
        float nextConfigRequest;
        float nextLocalizationCheck;
        static Sprite menuIcon;
        /// <summary>
        /// Runs after any local entry changes, or when server values arrive that differ from the
        /// held ones. It re-syncs the hammer table, reassigns both description tokens and makes the
        /// local player rebuild the available pieces list through reflection, so the build menu
        /// shows the change at once.
        /// </summary>
        static void ApplyConfig()
        {
            L10n.Refresh();
            AddToHammer(ObjectDB.instance);
            if (Prefab) Prefab.GetComponent<Piece>().m_description = "$iaf_desc_rack";
            if (LampPrefab) LampPrefab.GetComponent<Piece>().m_description = "$iaf_desc_lamp";
            if (Player.m_localPlayer)
                AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList").Invoke(
                    Player.m_localPlayer, null);
        }
        /// <summary>
        /// Diagnostics and localization work run even without a network. The config request only
        /// runs on a connected client.
        /// </summary>
        void Update()
        {
            Diagnostics.Pump();
            if (Time.unscaledTime >= nextLocalizationCheck)
            {
                nextLocalizationCheck = Time.unscaledTime + 3f;
                L10n.TryConfigHook();
            }
            // After leaving a world the server values are dropped, so the local config applies
            // again.
            if (!ZNet.instance || ZRoutedRpc.instance == null)
            {
                hasServerSettings = false;
                return;
            }
            // Polling happens every three seconds at most. For example, a request at 10.0 s allows
            // the next one at 13.0 s.
            if (Time.unscaledTime < nextConfigRequest) return;
            nextConfigRequest = Time.unscaledTime + 3f;
            // The server never asks itself. A client keeps asking even after it has values, and
            // the IAF_ConfigV2 handler reapplies only when something changed.
            if (!ZNet.instance.IsServer())
            {
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "IAF_RequestConfig");
                    ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, "IAF_RequestScuttle");
                }
            }
        }
        /// <summary>
        /// Loads the embedded PNG once and caches it. A missing resource or a failed decode throws,
        /// which stops Build.
        /// </summary>
        static Sprite GetMenuIcon()
        {
            if (menuIcon) return menuIcon;
            using var s = typeof(Plugin).Assembly.GetManifestResourceStream(
                "Privozo.Icon.png") ?? throw new InvalidOperationException(
                "Privozo menu icon resource is missing.");
            using var b = new System.IO.MemoryStream(); s.CopyTo(b);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // image. Passing true marks the texture non-readable after upload.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Privozo_MenuIcon" };
            if (!t.LoadImage(b.ToArray(), true))
                throw new InvalidOperationException("Privozo menu icon could not be decoded.");
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            // The pivot is centred and the sprite uses 100 pixels per unit.
            menuIcon = Sprite.Create(t, new Rect(0, 0, t.width, t.height), new Vector2(.5f, .5f), 100f);
            menuIcon.name = "Privozo_MenuIcon";
            return menuIcon;
        }
        void Awake()
        {
            Log = Logger;
            L10n.Prepare();
            Diagnostics.Init(Config);
            Scuttle.Configure(Config);
            // Values from the older "Wood Keeper" section become the defaults of the new "Firewood
            // Rack" entries. If the old section is absent, the defaults are true and 12. The old
            // entries are bound only to be read, then removed from the file and the settings list.
            ConfigEntry<bool> oldBuildEntry = Config.Bind("Wood Keeper", "Show in build menu", true, "");
            ConfigEntry<float> oldRadiusEntry = Config.Bind("Wood Keeper", "Fuel radius", 12f, "");
            bool oldBuild = oldBuildEntry.Value;
            float oldRadius = oldRadiusEntry.Value;
            Config.Remove(oldBuildEntry.Definition);
            Config.Remove(oldRadiusEntry.Definition);
            // The old value read above becomes only the default, so a value already saved under
            // "Firewood Rack" still wins.
            BuildMenu = Config.Bind(
                "Firewood Rack",
                "Show in build menu",
                oldBuild,
                L10n.Text("cfg_show_desc"));
            // The range of 1 to 128 matches the clamp the client applies to radii received from
            // the server.
            FuelRadius = Config.Bind(
                "Firewood Rack",
                "Fuel radius",
                oldRadius,
                new ConfigDescription(
                    L10n.Text("cfg_radius_desc"),
                    new AcceptableValueRange<float>(1f, 128f)));
            // While a client holds server settings, changing these entries still calls
            // ApplyConfig, but MenuEnabled and Radius keep returning the server's values.
            BuildMenu.SettingChanged += (sender, args) => ApplyConfig();
            FuelRadius.SettingChanged += (sender, args) => ApplyConfig();
            LampMenu = Config.Bind(
                "Lamplighters Barrel",
                "Show in build menu",
                true,
                L10n.Text("cfg_show_desc"));
            LampFuelRadius = Config.Bind("Lamplighters Barrel", "Fuel radius", 12f,
                new ConfigDescription(L10n.Text("cfg_radius_desc"), new AcceptableValueRange<float>(1f, 128f)));
            LampMenu.SettingChanged += (sender, args) => ApplyConfig();
            LampFuelRadius.SettingChanged += (sender, args) => ApplyConfig();
            Root = new GameObject("Privozo_Prefabs");
            // The root must be inactive before Build clones prefabs under it, or the clones'
            // components would wake as live scene objects.
            Root.SetActive(false); DontDestroyOnLoad(Root);
            harmony = new Harmony("altarel.valheim.immersiveautofuelers");
            // PatchAll applies every [HarmonyPatch] class in the assembly, including the nested
            // classes below.
            harmony.PatchAll(typeof(Plugin).Assembly);
            L10n.Initialize(harmony);
            Logger.LogInfo("Immersive Auto Fuelers 1.1.1 loaded.");
        }

        [HarmonyPatch(typeof(ZRoutedRpc), MethodType.Constructor, new[] { typeof(bool) })]
        static class ConfigNetwork
        {
            // Runs once per constructed ZRoutedRpc. A new instance also clears hasServerSettings,
            // so values from an earlier server are not kept.
            static void Postfix(ZRoutedRpc __instance)
            {
                if (ReferenceEquals(registeredRpc, __instance)) return;
                registeredRpc = __instance;
                hasServerSettings = false;
                // Only the server answers, sending its own four local values back to the peer that
                // asked.
                __instance.Register("IAF_RequestConfig", new System.Action<long>(sender =>
                {
                    if (ZNet.instance && ZNet.instance.IsServer())
                        __instance.InvokeRoutedRPC(sender, "IAF_ConfigV2",
                            BuildMenu.Value, FuelRadius.Value,
                            LampMenu.Value, LampFuelRadius.Value);
                }));
                // Client side: values are accepted only from the current server peer, and NaN or
                // infinite radii are dropped whole.
                __instance.Register<bool, float, bool, float>("IAF_ConfigV2",
                    (sender, menu, radius, lampMenu, lampRadius) =>
                    {
                        if (!ZNet.instance || ZNet.instance.IsServer()) return;
                        ZNetPeer server = ZNet.instance.GetServerPeer();
                        if (server == null || server.m_uid != sender ||
                            float.IsNaN(radius) || float.IsInfinity(radius) ||
                            float.IsNaN(lampRadius) || float.IsInfinity(lampRadius)) return;
                        // Finite values outside the range are clamped. For example, 500 becomes
                        // 128 and 0.2 becomes 1.
                        radius = Mathf.Clamp(radius, 1f, 128f);
                        lampRadius = Mathf.Clamp(lampRadius, 1f, 128f);
                        // The first value received always counts as a change. After that, the
                        // three-second replies call ApplyConfig only when at least one of the four
                        // values differs.
                        bool changed = !hasServerSettings || serverMenu != menu ||
                            serverRadius != radius || serverLampMenu != lampMenu ||
                            serverLampRadius != lampRadius;
                        serverLampMenu = lampMenu; serverLampRadius = lampRadius;
                        serverMenu = menu; serverRadius = radius; hasServerSettings = true;
                        if (changed) ApplyConfig();
                    });
            }
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Register
        {
            /// <summary>
            /// This is a prefix, so the prefabs are already in m_prefabs when the scene's own Awake
            /// reads that list. Build runs only the first time; later scenes reuse the prefabs kept
            /// under Root.
            /// </summary>
            static void Prefix(ZNetScene __instance)
            {
                if (!Prefab) Build(__instance);
                // The Contains checks stop duplicates when the scene wakes again. The lamp and
                // Scuttle prefabs are added only if they exist, because Scuttle.Prefab is nulled
                // when its build fails.
                if (!__instance.m_prefabs.Contains(Prefab)) __instance.m_prefabs.Add(Prefab);
                if (LampPrefab && !__instance.m_prefabs.Contains(LampPrefab))
                    __instance.m_prefabs.Add(LampPrefab);
                if (Scuttle.Prefab && !__instance.m_prefabs.Contains(Scuttle.Prefab))
                    __instance.m_prefabs.Add(Scuttle.Prefab);
                // ObjectDB.instance may not exist yet; AddToHammer then does nothing.
                AddToHammer(ObjectDB.instance);
            }
        }

        /// <summary>
        /// Both database hooks re-add the pieces. Before Build has run, AddToHammer returns without
        /// change.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DatabaseReady { static void Postfix(ObjectDB __instance) => AddToHammer(__instance); }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class DatabaseCopied { static void Postfix(ObjectDB __instance) => AddToHammer(__instance); }

        [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources))]
        static class LegacyRefund
        {
            /// <summary>
            /// Only a fueler whose ZDO carries non-empty "privozo_axe" data is affected. For
            /// that single drop its refund becomes 50 Wood, and the original requirements are kept
            /// in __state.
            /// </summary>
            static void Prefix(Piece __instance, out Piece.Requirement[] __state)
            {
                // A null state tells the finalizer there is nothing to restore.
                __state = null;
                if (!__instance.GetComponent<Privozo>()) return;
                var zn = __instance.GetComponent<ZNetView>();
                if (!zn || !zn.IsValid()) return;
                var bytes = zn.GetZDO().GetByteArray("privozo_axe", null);
                if (bytes == null || bytes.Length == 0) return;
                __state = __instance.m_resources;
                __instance.m_resources = new[] { new Piece.Requirement {
                    m_resItem=ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(),
                    m_amount=50,m_amountPerLevel=0,m_recover=true}};
            }
            /// <summary>
            /// The finalizer runs even when DropResources throws. It puts back the saved
            /// requirements and returns the same exception, so the error still propagates.
            /// </summary>
            static Exception Finalizer(Piece __instance, Piece.Requirement[] __state, Exception __exception)
            {
                if (__state != null) __instance.m_resources = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Awake))]
        static class RegisterFireToggle
        {
            /// <summary>
            /// Every fireplace with a valid view gets the toggle handler, whether or not a fueler
            /// is near.
            /// </summary>
            static void Postfix(Fireplace __instance)
            {
                var view = __instance.GetComponent<ZNetView>();
                if (!view || !view.IsValid()) return;
                view.Register(Privozo.ToggleRpc, new System.Action<long>(sender =>
                {
                    // Only the owner applies the flip, so exactly one peer writes the ZDO key.
                    // Each call inverts it: false becomes true, and true becomes false.
                    if (!view.IsOwner() || !Privozo.InRange(__instance)) return;
                    var zdo = view.GetZDO();
                    zdo.Set(Privozo.DisabledKey,
                        !zdo.GetBool(Privozo.DisabledKey, false));
                }));
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        static class FireHover
        {
            /// <summary>
            /// Vanilla text that is empty or null is left untouched, as are fires out of range. A
            /// disabled fire gets an empty status with the hint for re-enabling; otherwise the
            /// status uses the supplier's Kind, or 0 when there is no supplier.
            /// </summary>
            static void Postfix(Fireplace __instance, ref string __result)
            {
                if (string.IsNullOrEmpty(__result) || !Privozo.InRange(__instance)) return;
                bool disabled = __instance.GetComponent<ZNetView>().GetZDO().GetBool(
                    Privozo.DisabledKey, false);
                var fueler = Privozo.Supplier(__instance);
                string insert = disabled ? "" : L10n.Status(fueler ? fueler.Kind : 0);

                string action = L10n.Hint(disabled);

                __result = Rules.InsertFuelStatus(__result, insert, action);
                // Only the second line is wrapped in <nobr>, so the UI does not wrap it; text with
                // a single line is unchanged.
                string[] lines = __result.Split('\n');
                if (lines.Length > 1) lines[1] = "<nobr>" + lines[1] + "</nobr>";
                __result = string.Join("\n", lines);
            }
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.Interact))]
        static class FireInteract
        {
            /// <summary>
            /// Returning false skips the vanilla Interact. This happens only for alternate use on a
            /// fire in range; plain use still adds fuel.
            /// </summary>
            static bool Prefix(Fireplace __instance, bool hold, bool alt, ref bool __result)
            {
                if (!alt || !Privozo.InRange(__instance)) return true;
                __result = false;
                // A held key reports false and does nothing, so holding the button never toggles
                // repeatedly.
                if (!hold)
                {
                    var view = __instance.GetComponent<ZNetView>();
                    // Ownership is claimed when nobody owns the view, so the RPC has an owner to
                    // apply it.
                    if (!view.HasOwner()) view.ClaimOwnership();
                    view.InvokeRPC(Privozo.ToggleRpc);
                    __result = true;
                }
                return false;
            }
        }
        void OnApplicationQuit() => Diagnostics.Shutdown();
        void OnDestroy() { Diagnostics.Shutdown(); if (harmony != null) harmony.UnpatchAll(harmony.Id); }

        /// <summary>
        /// Makes a display-only copy. Every component except Transform, Renderer, MeshFilter and
        /// LODGroup is destroyed, and components are removed in reverse order of discovery.
        /// </summary>
        internal static GameObject Visual(GameObject source, Transform parent, string name)
        {
            var clone = Instantiate(source, parent); clone.name = name;
            foreach (var c in clone.GetComponentsInChildren<Component>(true).Reverse())
                if (c && !(c is Transform or Renderer or MeshFilter or LODGroup))
                    DestroyImmediate(c);
            KeepVisibleLODs(clone);
            // The clone is activated, but it stays hidden while its parent is inactive.
            clone.SetActive(true); return clone;
        }

        /// <summary>
        /// Drops null renderers and those whose MeshFilter has no mesh or no vertices; renderers
        /// without a MeshFilter are kept. LOD levels left empty are removed, and the last level's
        /// transition becomes 0 so it is never culled. Example: levels at 0.5, 0.2 and 0.05, where
        /// the 0.05 level holds only empty meshes, become 0.5 and 0.2, then 0.5 and 0.
        /// </summary>
        internal static void KeepVisibleLODs(GameObject visual)
        {
            foreach (var group in visual.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = new List<LOD>();
                foreach (var lod in group.GetLODs())
                {
                    var renderers = lod.renderers.Where(r =>
                        r && (!r.GetComponent<MeshFilter>() ||
                        (r.GetComponent<MeshFilter>().sharedMesh &&
                         r.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0))).ToArray();
                    if (renderers.Length > 0)
                        lods.Add(new LOD(lod.screenRelativeTransitionHeight, renderers));
                }
                // A group with no usable level is left as it was.
                if (lods.Count == 0) continue;
                var last = lods[lods.Count - 1];
                last.screenRelativeTransitionHeight = 0f;
                lods[lods.Count - 1] = last;
                group.SetLODs(lods.ToArray()); group.RecalculateBounds();
            }
        }

        static void Build(ZNetScene scene)
        {
            // Prefabs are found by exact name among the scene's own prefabs; a failed lookup gives
            // null.
            Func<string, GameObject> get = name => scene.m_prefabs.Find(p => p && p.name == name);
            var chest = get("piece_chest_wood");
            var pile = get("wood_stack");
            var workbench = get("piece_workbench");
            // The workbench only supplies an optional area-marker template; it is not required.
            if (workbench && workbench.GetComponent<CraftingStation>())
                PlacementRadius.Template = workbench.GetComponent<CraftingStation>().m_areaMarker;
            var ironStack = get("bar_iron_stack");
            var bronzeStack = get("bar_bronze_stack");
            var wood = get("Wood");
            var iron = get("Iron");
            var bronze = get("Bronze");
            if (!chest || !pile || !ironStack || !bronzeStack ||
                !wood || !iron || !bronze)
                throw new InvalidOperationException("Privozo: required vanilla prefabs are missing.");

            // Cloning the chest keeps its Piece, Container, WearNTear and network components.
            // Children, colliders, renderers and animators on the root are then removed.
            Prefab = Instantiate(chest, Root.transform);
            Prefab.name = PrefabName;
            foreach (var child in Prefab.transform.Cast<Transform>().ToArray())
                DestroyImmediate(child.gameObject);
            foreach (var collider in Prefab.GetComponents<Collider>()) DestroyImmediate(collider);
            foreach (var renderer in Prefab.GetComponents<Renderer>()) DestroyImmediate(renderer);
            foreach (var animator in Prefab.GetComponents<Animator>()) DestroyImmediate(animator);
            var racks = RackModel.Create(Prefab.transform, ironStack, bronzeStack,
                get("piece_chest_barrel"));
            var palletVisual = Visual(pile, Prefab.transform, "VanillaWoodPile");
            palletVisual.transform.localPosition = Vector3.zero;
            // The wood pile is flipped 180 degrees about Z and scaled to half size before its
            // lowest point is measured.
            palletVisual.transform.localRotation = Quaternion.Euler(0, 0, 180);
            palletVisual.transform.localScale = Vector3.one * .5f;
            // Finds the lowest point of the flipped pile in prefab space. Bits 0, 1 and 2 of
            // corner pick the sign on x, y and z, so the loop visits all eight corners of each
            // mesh's bounds.
            float palletBottom = float.PositiveInfinity;
            foreach (var filter in palletVisual.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                Bounds b = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 p = b.center + Vector3.Scale(
                        b.extents, new Vector3((corner & 1) == 0 ? -1 : 1,
                        (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                    float localY = Prefab.transform.InverseTransformPoint(
                        filter.transform.TransformPoint(p)).y;
                    palletBottom = Mathf.Min(palletBottom, localY);
                }
            }
            // Lifts the pile so its bottom sits at 0.28; for example, a bottom at -0.1 gives y =
            // 0.38. With no meshes measured, a fixed 0.78 is used.
            palletVisual.transform.localPosition = new Vector3(
                0, float.IsInfinity(palletBottom) ? .78f : .28f - palletBottom, 0);
            // The whole model is shrunk to 0.81 after placement. The collider values are
            // multiplied by the same factor, so a centre x of 0.255 becomes about 0.207.
            const float scale = .81f;
            racks.transform.localPosition *= scale; racks.transform.localScale *= scale;
            palletVisual.transform.localPosition *= scale;
            palletVisual.transform.localScale *= scale;
            var col = Prefab.AddComponent<BoxCollider>();
            col.center = new Vector3(.255f, .59f, 0) * scale;
            col.size = new Vector3(1.91f, 1.18f, 1.05f) * scale;

            var piece = Prefab.GetComponent<Piece>();
            piece.m_name = "$iaf_rack";
            piece.m_description = "$iaf_desc_rack";
            piece.m_icon = GetMenuIcon();
            var forge = get("forge");
            if (!forge || !forge.GetComponent<CraftingStation>())
                throw new InvalidOperationException("Forge crafting station missing.");
            piece.m_craftingStation = forge.GetComponent<CraftingStation>();
            // Costs 30 Wood, 6 Iron and 3 Bronze, built at the forge, all refunded on removal
            // unless LegacyRefund swaps the list.
            piece.m_resources = new[] {
                new Piece.Requirement { m_resItem=wood.GetComponent<ItemDrop>(), m_amount=30,
                    m_amountPerLevel=0,m_recover=true},
                new Piece.Requirement { m_resItem=iron.GetComponent<ItemDrop>(), m_amount=6,
                    m_amountPerLevel=0,m_recover=true},
                new Piece.Requirement { m_resItem=bronze.GetComponent<ItemDrop>(), m_amount=3,
                    m_amountPerLevel=0,m_recover=true} };

            var inventory = Prefab.GetComponent<Container>();
            inventory.m_name = "$iaf_rack";
            // The chest's open and close visuals are cleared, and the store holds 3 x 2 = 6 slots.
            inventory.m_open = inventory.m_closed = null;
            inventory.m_width = 3; inventory.m_height = 2;
            var wear = Prefab.GetComponent<WearNTear>();
            // The chest's damage-state objects were stripped, so their references are cleared.
            // Breaking the piece fragments the two new models instead.
            wear.m_new = wear.m_worn = wear.m_broken = wear.m_wet = null;
            wear.m_snow = wear.m_snowWorn = wear.m_snowBroken = null;
            wear.m_fragmentRoots = new[] { racks, palletVisual };
            wear.m_nonSolidRenderers = new List<Renderer>();
            Prefab.AddComponent<Privozo>();
            Prefab.AddComponent<FuelerAudit>();
            // Active as a prefab, but still inactive in the hierarchy under Root.
            Prefab.SetActive(true);
            // Must come after the rack is finished, because the lamp clones Prefab.
            BuildLamp(scene, chest, ironStack, bronzeStack);
            // A Scuttle failure is logged and its partial prefab is discarded, so the rack and
            // lamp still register and Register skips the null Scuttle prefab.
            try { Scuttle.Build(scene, bronzeStack); }
            catch (Exception e) {
                Log.LogError($"Scuttle creation failed; other fuelers remain available: {e}");
                if (Scuttle.Prefab) DestroyImmediate(Scuttle.Prefab);
                Scuttle.Prefab = null;
            }
            FuelerLod.Build(Prefab); FuelerLod.Build(LampPrefab); FuelerLod.Build(Scuttle.Prefab);
            Log.LogInfo($"Privozo prefab created; inventory {inventory.m_width} x {inventory.m_height}");
        }

        static void BuildLamp(ZNetScene scene, GameObject chest, GameObject iron, GameObject bronze)
        {
            // The lamp is cloned from the finished rack so it inherits the added Privozo, audit
            // and collider setup. Only its child models are replaced.
            LampPrefab = Instantiate(Prefab, Root.transform);
            LampPrefab.name = "piece_iaf_lamplighter_barrel";
            foreach (var child in LampPrefab.transform.Cast<Transform>().ToArray())
                DestroyImmediate(child.gameObject);
            // The clone shares the rack's Privozo component, so this flag is what tells them
            // apart.
            LampPrefab.GetComponent<Privozo>().IsLamp = true;
            var resin = scene.m_prefabs.Find(p => p && p.name == "Resin");
            var barrel = BucketModel.Create(LampPrefab.transform, scene.m_prefabs.Find(p =>
                p && p.name == "piece_chest_barrel"), iron, bronze, resin);
            barrel.transform.localScale = Vector3.one * .75f;
            var piece = LampPrefab.GetComponent<Piece>();
            piece.m_name = "$iaf_lamp"; piece.m_description = "$iaf_desc_lamp";
            // Names pair with amounts by index: 1 BarrelRings, 12 Wood, 3 Bronze and 25 Resin.
            var names = new[] { "BarrelRings", "Wood", "Bronze", "Resin" };
            var amounts = new[] { 1, 12, 3, 25 };
            piece.m_resources = names.Select((name, i) => new Piece.Requirement {
                m_resItem = scene.m_prefabs.Find(p => p && p.name == name)
                             .GetComponent<ItemDrop>(), m_amount = amounts[i],
                m_amountPerLevel = 0, m_recover = true }).ToArray();
            // Loaded the same way as the rack icon, but the sprite is not cached; BuildLamp runs
            // only inside Build.
            using (var iconStream = typeof(Plugin).Assembly.GetManifestResourceStream(
                "IAF.LampIcon.png"))
            using (var icon = new System.IO.MemoryStream())
            {
                iconStream.CopyTo(icon);
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                texture.LoadImage(icon.ToArray(), true);
                texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
                piece.m_icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                    new Vector2(.5f, .5f), 100f);
            }
            LampPrefab.GetComponent<Container>().m_name = piece.m_name;
            var collider = LampPrefab.GetComponent<BoxCollider>();
            // Multiplied by 0.75 to match the barrel model's scale.
            collider.center = new Vector3(0, .58f, 0) * .75f;
            collider.size = new Vector3(1f, 1.16f, .9f) * .75f;
            LampPrefab.GetComponent<WearNTear>().m_fragmentRoots = new[] { barrel };
        }

        internal static void AddToHammer(ObjectDB db)
        {
            // Returns until Build has made the rack. Scuttle's hammer entry is handled before the
            // hammer is looked up here.
            if (!db || !Prefab) return;
            Scuttle.AddToHammer(db);
            var hammer = db.GetItemPrefab("Hammer");
            if (!hammer) return;
            var table = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // m_enabled is set even when the hammer has no piece table.
            Prefab.GetComponent<Piece>().m_enabled = MenuEnabled;
            if (!table) return;
            // Adds a piece only when it is absent and removes it when hidden, so repeated calls
            // from the many hooks leave one entry at most.
            if (MenuEnabled && !table.m_pieces.Contains(Prefab)) table.m_pieces.Add(Prefab);
            if (!MenuEnabled) table.m_pieces.Remove(Prefab);
            if (LampPrefab)
            {
                // The lamp follows the server's lamp flag while one is held, and the local entry
                // otherwise.
                bool visible = hasServerSettings ? serverLampMenu : LampMenu.Value;
                LampPrefab.GetComponent<Piece>().m_enabled = visible;
                if (visible && !table.m_pieces.Contains(LampPrefab))
                    table.m_pieces.Add(LampPrefab);
                if (!visible) table.m_pieces.Remove(LampPrefab);
            }
        }
    }
}
