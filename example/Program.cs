// The host: loads the plugin the way BepInEx does, starts the game's part around it and plays the
// player's commands from standard input (see README.md for the commands).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace NorleMex.Host
{
    /// <summary>
    /// Start builds the scene once; then Execute handles one command line at a time. Objects keeps
    /// every placed object in order, and a reference such as #2 picks the second one.
    /// </summary>
    public sealed class Game
    {
        public readonly List<GameObject> Objects = new List<GameObject>();
        public ConfigurationManager.ConfigurationManager Manager;
        public BaseUnityPlugin Plugin;
        Content content;
        Player player;
        InventoryGui gui;
        /// <summary>
        /// Stays null until a serverconfig command runs. It then holds six values: the first four
        /// answer IAF_RequestConfig and the last two answer IAF_RequestScuttle.
        /// </summary>
        object[] serverValues;
        static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Reads commands until standard input ends, then quits the engine, and always exits with
        /// 0.
        /// </summary>
        public static int Main(string[] args)
        {
            var game = new Game();
            game.Start(args);
            string line;
            while ((line = Console.In.ReadLine()) != null) game.Execute(line);
            game.Quit();
            return 0;
        }

        public void Start(params string[] args)
        {
            // --root must be followed by a path, or args[at + 1] throws. Without it, the root is
            // ./BepInEx.
            int at = Array.IndexOf(args, "--root");
            Paths.BepInExRootPath = at >= 0 ? args[at + 1] : Path.Combine(".", "BepInEx");
            // "server" is checked before "client", so passing both gives the server role. Passing
            // neither gives Offline.
            ZNet.m_role = args.Contains("server") ? ZNetRole.Server : args.Contains("client") ? ZNetRole.Client : ZNetRole.Offline;
            // Clearing the list first means a second Start in the same process does not keep
            // earlier plugins.
            Chainloader.PluginInfos.Clear();
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            // The configuration manager is added before the plugin. Each entry goes into
            // PluginInfos before AddComponent runs that plugin's constructor and Awake, with
            // Instance still null until AddComponent returns.
            foreach (var type in new[] { typeof(ConfigurationManager.ConfigurationManager), typeof(NorleMex.Plugin) })
            {
                // A type without a BepInPlugin attribute leaves Metadata null, and reading its
                // GUID then throws.
                var info = new PluginInfo { Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)) };
                Chainloader.PluginInfos[info.Metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            }
            Manager = (ConfigurationManager.ConfigurationManager)Chainloader.PluginInfos[ConfigurationManager.ConfigurationManager.GUID].Instance;
            Plugin = Chainloader.PluginInfos.Values.Last().Instance;

            // Localization is set up before any content, so tokens resolve from the first command.
            Localization.Initialize(Words());
            new GameObject("_ZNet").AddComponent<ZNet>();
            // Every outgoing routed call is passed to Send, which logs it and may answer it.
            ZRoutedRpc.instance.m_onSend = Send;
            content = new Content();
            var db = Inactive<ObjectDB>("_ObjectDB");
            db.m_items = content.Items;
            db.gameObject.SetActive(true);
            var scene = Inactive<ZNetScene>("_ZNetScene");
            // The scene's prefab list holds pieces and stacks first, then items, so both kinds can
            // be placed or looked up by name.
            scene.m_prefabs = content.Prefabs.Concat(content.Items).ToList();
            scene.gameObject.SetActive(true);
            player = new GameObject("Player").AddComponent<Player>();
            // The player's build table is the very PieceTable the Hammer item carries, so changes
            // to it show in both.
            player.m_buildPieces = content.Hammer;
            // The hover label has no parent, and the Hud only receives its reference.
            new GameObject("Hud").AddComponent<Hud>().m_hoverName = Text(null, "HoverName");
            gui = Gui();
        }

        /// <summary>A scene object whose fields are filled before its Awake, as a saved scene has them.</summary>
        static T Inactive<T>(string name) where T : MonoBehaviour
        {
            var go = new GameObject(name);
            go.SetActive(false);
            return go.AddComponent<T>();
        }

        /// <summary>
        /// Header cells after column 0 name the languages, and each later row starts with its
        /// token. For example, a header of key, English, German gives {"English": {token: text},
        /// "German": {...}}. Empty lines are dropped. A row shorter than the header throws
        /// IndexOutOfRangeException, and a duplicate token throws ArgumentException.
        /// </summary>
        static Dictionary<string, Dictionary<string, string>> Words()
        {
            using var reader = new StreamReader(typeof(Game).Assembly.GetManifestResourceStream("words.tsv"));
            var rows = reader.ReadToEnd().Split('\n').Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
            return Enumerable.Range(1, rows[0].Length - 1).ToDictionary(c => rows[0][c], c => rows.Skip(1).ToDictionary(r => r[0], r => r[c]));
        }

        static TMP_Text Text(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            // A null parent leaves the text at the scene root, as the Hud's label is.
            if (parent) go.transform.SetParent(parent, false);
            var text = go.GetComponent<TextMeshProUGUI>();
            text.font = new TMP_FontAsset { name = "Norse" };
            ((RectTransform)go.transform).sizeDelta = new Vector2(60, 30);
            return text;
        }

        /// <summary>A row of the inventory window: background, icon and label.</summary>
        static TMP_Text Row(Transform parent, string name, float y)
        {
            var row = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rect = (RectTransform)row.transform;
            rect.SetParent(parent, false); rect.sizeDelta = new Vector2(100, 30); rect.anchoredPosition = new Vector2(0, y);
            var icon = new GameObject("icon", typeof(RectTransform), typeof(Image));
            icon.transform.SetParent(rect, false); ((RectTransform)icon.transform).sizeDelta = new Vector2(24, 24);
            var label = Text(rect, "text");
            label.text = "0";
            return label;
        }

        /// <summary>
        /// Builds InventoryGui with a Player panel, holding Armor at y 40 and Weight at 0, and a
        /// Container panel with its own Weight. The Container panel starts switched off.
        /// </summary>
        InventoryGui Gui()
        {
            var root = new GameObject("InventoryGui", typeof(RectTransform), typeof(Animator), typeof(InventoryGui));
            var result = root.GetComponent<InventoryGui>();
            var playerPanel = new GameObject("Player", typeof(RectTransform));
            playerPanel.transform.SetParent(root.transform, false);
            result.m_armor = Row(playerPanel.transform, "Armor", 40);
            result.m_weight = Row(playerPanel.transform, "Weight", 0);
            var container = new GameObject("Container", typeof(RectTransform));
            container.transform.SetParent(root.transform, false);
            result.m_container = (RectTransform)container.transform;
            result.m_containerWeight = Row(container.transform, "Weight", 0);
            container.SetActive(false);
            return result;
        }

        void Send(long peer, string method, object[] args)
        {
            // Every call is printed first, with arguments in invariant culture, whether or not an
            // answer follows.
            Console.WriteLine("-> peer " + peer + " " + string.Join(" ", new[] { method }.Concat(args.Select(a => Convert.ToString(a, Invariant)))));
            // The host plays the server that answers a client.
            if (serverValues == null || peer != ZNet.ServerUID) return;
            // With serverconfig true 5 false 10 true 2, this request is answered with (true, 5,
            // false, 10), and the next line's request with (true, 2).
            if (method == "IAF_RequestConfig") ZRoutedRpc.instance.HandleRoutedRPC(peer, "IAF_ConfigV2", serverValues.Take(4).ToArray());
            if (method == "IAF_RequestScuttle") ZRoutedRpc.instance.HandleRoutedRPC(peer, "IAF_ScuttleConfig", serverValues.Skip(4).ToArray());
        }

        public void Quit() => Engine.Quit();

        public static void Frames(float seconds)
        {
            // Steps in 0.1-second frames and rounds the count. For example, 1 second runs 10
            // frames and 0.04 seconds runs none. The bound is recomputed on each pass but never
            // changes.
            for (int i = 0; i < Math.Round(seconds / .1); i++) Engine.Frame(.1f);
        }

        /// <summary>
        /// Accepts "#3" or "3" and returns Objects[2]. "#0" gives index -1 and throws
        /// ArgumentOutOfRangeException, and a word that is not a number throws FormatException;
        /// Execute catches both.
        /// </summary>
        public GameObject this[string reference] => Objects[int.Parse(reference.TrimStart('#'), Invariant) - 1];

        /// <summary>A station's fuel is reached through its add-fuel switch.</summary>
        GameObject Target(string reference)
        {
            var go = this[reference];
            var oven = go.GetComponent<CookingStation>();
            var tub = go.GetComponent<Smelter>();
            // The cooking station is checked before the smelter. An object with neither is
            // returned as it is.
            return oven ? oven.m_addFuelSwitch.gameObject : tub ? tub.m_addWoodSwitch.gameObject : go;
        }

        /// <summary>
        /// Sums stacks for each drop prefab name, in order of first appearance. For example, stacks
        /// of 50 and 20 Wood print as "70 Wood".
        /// </summary>
        static string Contents(Inventory inventory) => inventory.GetAllItems().Count == 0 ? "empty" :
            string.Join(", ", inventory.GetAllItems().GroupBy(i => i.m_dropPrefab.name).Select(g => g.Sum(i => i.m_stack) + " " + g.Key));

        static Transform Find(Transform root, string name) =>
            root.name == name ? root : root.Cast<Transform>().Select(c => Find(c, name)).FirstOrDefault(t => t);

        public void Execute(string line)
        {
            // Blank lines and lines starting with # are skipped without being echoed.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the four listed exception types are printed as errors. Any other, such as
            // InvalidOperationException from First on an unknown name, reaches Main and ends the
            // program.
            try { Run(w, line.Trim()); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is NullReferenceException)
            {
                Console.WriteLine("error: " + e.Message);
            }
        }

        void Run(string[] w, string line)
        {
            // F parses word i as a float in invariant culture, so a comma is not read as a decimal
            // point.
            float F(int i) => float.Parse(w[i], Invariant);
            switch (w[0])
            {
                case "place":
                    // The command takes a prefab name, x and z, and y is always 0. For example,
                    // "place fire_pit 1 2 3" places at (1, 0, 2), stores fuel 3 and prints "#1
                    // fire_pit" when it is the first object.
                    var go = Object.Instantiate(ZNetScene.instance.GetPrefab(w[1]), new Vector3(F(2), 0, F(3)), Quaternion.identity);
                    go.GetComponent<Piece>().SetCreator(player.GetPlayerID());
                    if (w.Length > 4) go.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, F(4));
                    Objects.Add(go);
                    Console.WriteLine("#" + Objects.Count + " " + w[1]);
                    break;
                case "add":
                    var prefab = ObjectDB.instance.GetItemPrefab(w[2]);
                    // Items always go into the player's inventory first. For a container, every
                    // player stack of that prefab is then moved across, including stacks the
                    // player already held.
                    player.GetInventory().AddItem(prefab, int.Parse(w[3], Invariant));
                    if (w[1] == "player") { Console.WriteLine("player: " + Contents(player.GetInventory())); break; }
                    var inventory = this[w[1]].GetComponent<Container>().GetInventory();
                    foreach (var item in player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab == prefab).ToList())
                        inventory.MoveItemToThis(player.GetInventory(), item);
                    Console.WriteLine(w[1] + ": " + Contents(inventory));
                    break;
                case "wait": Frames(F(1)); break;
                case "show": Show(w[1]); break;
                case "hover":
                    player.m_hovering = Target(w[1]);
                    // One frame lets the Hud refresh before its hover label is read.
                    Engine.Frame(.1f);
                    var label = Object.FindObjectsByType<Hud>(FindObjectsSortMode.None)[0].m_hoverName;
                    Console.WriteLine(label.text);
                    Console.WriteLine("wrapping: " + label.textWrappingMode);
                    break;
                case "use":
                case "alt":
                    // Prints Interact's result; the second argument is false, and the third is
                    // true only for alt.
                    Console.WriteLine(w[0] + " " + w[1] + ": " + player.Interact(Target(w[1]), false, w[0] == "alt"));
                    break;
                case "open":
                    gui.Show(this[w[1]].GetComponent<Container>());
                    // One frame lets the window update before the tab state is printed.
                    Engine.Frame(.1f);
                    Tab();
                    break;
                case "click":
                    var tab = Find(gui.transform, "Privozo_ConnectionCount");
                    // A missing or inactive tab prints "no tab" and clicks nothing.
                    if (!tab || !tab.gameObject.activeInHierarchy) { Console.WriteLine("no tab"); break; }
                    tab.GetComponent<Button>().onClick.Invoke();
                    Engine.Frame(.1f);
                    var popup = Find(gui.transform, "Privozo_ConnectionDetails");
                    if (!popup.gameObject.activeInHierarchy) { Console.WriteLine("popup: hidden"); break; }
                    Console.WriteLine(Find(popup, "ConnectionDetails").GetComponent<TMP_Text>().text);
                    Console.WriteLine(Find(popup, "ConsumptionRate").GetComponent<TMP_Text>().text);
                    break;
                case "close": gui.Hide(); Engine.Frame(.1f); Tab(); break;
                case "ghost":
                    // Even when the piece cannot be selected, the frame still runs and the circle
                    // is still reported.
                    if (!player.SetSelectedPiece(w[1])) Console.WriteLine(w[1] + " is not on the hammer");
                    Engine.Frame(.1f);
                    // Only a projector named IAF_PlacementRadius counts, so the workbench's
                    // AreaMarker projector is never reported here.
                    var circle = Object.FindObjectsByType<CircleProjector>(FindObjectsSortMode.None).FirstOrDefault(c => c.name == "IAF_PlacementRadius");
                    Console.WriteLine(circle ? "circle: " + circle.m_radius.ToString(Invariant) : "circle: none");
                    break;
                case "menu": Menu(); break;
                case "set":
                    // The form is "set Section/Key=value", and Substring(4) drops "set ". For
                    // example, "set General/Enabled=false" gives section General, key Enabled and
                    // value false. Without a '/' or '=', Substring throws
                    // ArgumentOutOfRangeException.
                    string setting = line.Substring(4);
                    int slash = setting.IndexOf('/'), equals = setting.IndexOf('=');
                    var entry = Plugin.Config.First(e => e.Key.Section == setting.Substring(0, slash) && e.Key.Key == setting.Substring(slash + 1, equals - slash - 1)).Value;
                    entry.SetSerializedValue(setting.Substring(equals + 1));
                    Console.WriteLine(entry.Definition.Section + "/" + entry.Definition.Key + " = " + entry.GetSerializedValue());
                    break;
                case "settings":
                    // The list is rebuilt before reading, so it reflects entries bound since the
                    // last call.
                    Manager.BuildSettingList();
                    foreach (var s in Manager.Settings) Console.WriteLine(s.Category + " / " + s.DispName + ": " + s.Description);
                    break;
                case "language":
                    Localization.instance.SetupLanguage(w[1]);
                    Console.WriteLine("language: " + Localization.instance.GetSelectedLanguage());
                    break;
                case "remove":
                    // Drops are the ItemDrops present after Remove but not before, so only those
                    // spawned during the call are listed.
                    var before = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);
                    this[w[1]].GetComponent<WearNTear>().Remove();
                    var drops = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Except(before);
                    Console.WriteLine("drops: " + string.Join(", ", drops.Select(d => d.m_itemData.m_stack + " " + d.m_itemData.m_dropPrefab.name)));
                    break;
                case "legacy":
                    // A 1×1 inventory holding one item is serialized into a ZPackage, and its
                    // bytes are stored on the object's ZDO under privozo_axe.
                    var saved = new Inventory("legacy", null, 1, 1);
                    saved.AddItem(ObjectDB.instance.GetItemPrefab(w[2]), 1);
                    var package = new ZPackage();
                    saved.Save(package);
                    this[w[1]].GetComponent<ZNetView>().GetZDO().Set("privozo_axe", package.GetArray());
                    Console.WriteLine(w[1] + " holds a saved " + w[2]);
                    break;
                case "serverconfig":
                    // The six words alternate bool and float. bool.Parse accepts only true or
                    // false in any case, and anything else throws FormatException.
                    serverValues = new object[] { bool.Parse(w[1]), F(2), bool.Parse(w[3]), F(4), bool.Parse(w[5]), F(6) };
                    Console.WriteLine("the server answers with " + string.Join(" ", w.Skip(1)));
                    break;
                case "request":
                    foreach (var peer in ZNet.instance.GetPeers())
                        foreach (var method in new[] { "IAF_RequestConfig", "IAF_RequestScuttle" }) ZRoutedRpc.instance.HandleRoutedRPC(peer.m_uid, method);
                    break;
                default: Console.WriteLine("unknown command: " + w[0]); break;
            }
        }

        void Show(string reference)
        {
            var go = this[reference];
            var zdo = go.GetComponent<ZNetView>().GetZDO();
            // The format "0.##" prints 2.5 as "2.5", 3 as "3" and 1.234 as "1.23".
            string fuel = zdo.GetFloat(ZDOVars.s_fuel).ToString("0.##", Invariant);
            var fire = go.GetComponent<Fireplace>();
            var oven = go.GetComponent<CookingStation>();
            var tub = go.GetComponent<Smelter>();
            var container = go.GetComponent<Container>();
            // A fireplace wins over a station, and a station wins over a container. An object with
            // none of these prints nothing.
            if (fire) Console.WriteLine(reference + " fuel " + fuel + "/" + fire.m_maxFuel.ToString(Invariant) + (fire.IsBurning() ? ", burning" : ", out"));
            else if (oven || tub) Console.WriteLine(reference + " fuel " + fuel + "/" + (oven ? oven.m_maxFuel : tub.m_maxFuel).ToString(Invariant));
            else if (container) Console.WriteLine(reference + ": " + Contents(container.GetInventory()));
        }

        void Tab()
        {
            var tab = Find(gui.transform, "Privozo_ConnectionCount");
            // Inactive children are included, so the count text is found even while hidden.
            Console.WriteLine(tab && tab.gameObject.activeInHierarchy ? "tab: " + tab.GetComponentsInChildren<TMP_Text>(true)[0].text : "tab: none");
        }

        void Menu()
        {
            // Pieces are listed in the hammer's order, each with its localized name, enabled flag,
            // cost and crafting station if set. A description line follows only when the
            // description is not empty.
            foreach (var piece in content.Hammer.m_pieces.Select(p => p.GetComponent<Piece>()))
            {
                string cost = string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));
                string station = piece.m_craftingStation ? " at " + piece.m_craftingStation.name : "";
                Console.WriteLine(piece.name + ": " + Localization.instance.Localize(piece.m_name) + (piece.m_enabled ? " [enabled] " : " [disabled] ") + cost + station);
                if (piece.m_description.Length > 0) Console.WriteLine("  " + Localization.instance.Localize(piece.m_description));
            }
        }
    }
}
