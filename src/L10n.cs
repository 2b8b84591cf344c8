/*
 * Supplies the mod's translated text by loading an embedded tab-separated catalog and, once the
 * game sets up a language, writing each catalog entry into the game's Localization table under an
 * "iaf_" prefix. The three description entries are formatted with the configured radii. Helpers
 * read the language lazily from Localization.instance and keep the last value they got, which
 * starts as English. An optional postfix on the configuration manager's settings entries relabels
 * this plugin's settings. Initialize must store the Harmony instance before TryConfigHook can
 * patch anything.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace NorleMex;

internal static class L10n
{
    /// <summary>
    /// Status puts this link tag in front of its text and closes it with &lt;/link&gt;.
    /// </summary>
    internal const string Marker = "<link=\"iaf_supplier\">";
    private const string ConfigManagerId = "com.bepis.bepinex.configurationmanager";
    /// <summary>
    /// The catalog is built in the static initializer, so a missing resource throws on first use of
    /// the class rather than at plugin load.
    /// </summary>
    private static readonly TranslationCatalog catalog = Load();
    /// <summary>
    /// Holds the last language successfully read from the game, so lookups before the game is ready
    /// fall back to English.
    /// </summary>
    private static string language = "English";
    /// <summary>
    /// Apply refreshes the connection UI and settings window only when it is writing into this
    /// instance.
    /// </summary>
    private static Localization playerLocalization;
    /// <summary>
    /// These are reflection handles on the game's private translation dictionary and localization
    /// cache, both used by Apply.
    /// </summary>
    private static readonly FieldInfo Words = AccessTools.Field(typeof(Localization), "m_translations");
    private static readonly FieldInfo Cache = AccessTools.Field(typeof(Localization), "m_cache");
    private static Harmony harmony;
    private static bool configHooked;
    /// <summary>
    /// Records the assembly already tried, so a failed patch is not retried on every call to
    /// TryConfigHook.
    /// </summary>
    private static Assembly checkedConfigAssembly;

    private static TranslationCatalog Load()
    {
        using Stream stream = typeof(L10n).Assembly.GetManifestResourceStream("IAF.Translations.tsv") ??
            throw new InvalidOperationException("Translation resource missing.");
        using StreamReader reader = new StreamReader(stream);
        return new TranslationCatalog(reader);
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    private static class LanguageLoaded
    {
        /// <summary>
        /// Runs after the game loads a language and logs failures instead of rethrowing, so the
        /// game's own setup is not interrupted.
        /// </summary>
        private static void Postfix(Localization __instance, string language)
        {
            try { Apply(__instance, language); }
            catch (Exception exception) { if (Plugin.Log != null) Plugin.Log.LogWarning("Mod localization refresh failed: " + exception); }
        }
    }

    private static string CurrentLanguage
    {
        get
        {
            try
            {
                // Reading the property also updates playerLocalization and language; any exception
                // leaves both at their previous values.
                Localization loc = Localization.instance;
                string selected = loc.GetSelectedLanguage();
                playerLocalization = loc;
                // An empty selection keeps the previously known language.
                if (!string.IsNullOrEmpty(selected)) language = selected;
            }
            catch
            {
                // Required Valheim systems initialize later while static text may be evaluated.
            }
            return language;
        }
    }
    internal static string Text(string key, params object[] args)
    {
        string selected = CurrentLanguage;
        // With no arguments the entry comes from Get; otherwise Format receives the arguments.
        return args.Length == 0 ? catalog.Get(selected, key) : catalog.Format(selected, key, args);
    }
    /// <summary>
    /// Kind 2 maps to scuttle and 1 to lamp; any other value, for example 5, maps to rack.
    /// </summary>
    internal static string Name(int kind) => Text(kind == 2 ? "scuttle" : kind == 1 ? "lamp" : "rack");
    internal static string NameKey(int kind) => "$iaf_" + (kind == 2 ? "scuttle" : kind == 1 ? "lamp" : "rack");
    /// <summary>
    /// Shows at most one decimal in the language's culture: 12f gives "12", and 7.5f gives "7.5",
    /// or "7,5" in a comma-decimal culture.
    /// </summary>
    internal static string Number(float value) => value.ToString("0.#", TranslationCatalog.Culture(CurrentLanguage));
    internal static string Status(int kind) => "<color=#FFC56B>" + Marker + Text("auto_by", Name(kind)) + "</link></color>";
    internal static string Hint(bool disabled) => Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] " + Text(disabled ? "enable" : "disable"));
    internal static string Fuel(string prefab)
    {
        // Any prefab not listed falls through to the greydwarf eye token.
        string token = prefab == "Wood" ? "$item_wood" : prefab == "Coal" ? "$item_coal" : prefab == "Resin" ? "$item_resin" : prefab == "Guck" ? "$item_guck" : "$item_greydwarfeye";
        // English gets a fixed plural that replaces the game's native term.
        if (CurrentLanguage == "English" && prefab == "GreydwarfEye") return "Greydwarf Eyes";
        return NativeTerm(token);
    }

    // Short native UI terms may contain poor translations; never let them contradict the language bundle.
    private static string NativeTerm(string token)
    {
        string native = Localization.instance.Localize(token);
        string key = "native_" + token.TrimStart('$');
        string selected = CurrentLanguage;
        // The catalog value wins only outside English, when a "native_" entry exists (token
        // "$item_coal" gives "native_item_coal") and the game's text equals the English catalog
        // text or contains "MISSING".
        if (selected != "English" && catalog.Languages.TryGetValue(selected, out Dictionary<string, string> words) &&
            words.TryGetValue(key, out string expected) && (string.Equals(native, catalog.Get("English", key), StringComparison.Ordinal) ||
            native.Contains("MISSING"))) return expected;
        return native;
    }

    internal static string Rate(float quantity, string fuel) => Text("rate", Number(quantity), Fuel(fuel));
    internal static string ConnectionName(string prefab, string fallback)
    {
        switch (prefab)
        {
            case "piece_groundtorch_wood": return Text("wood_torch");
            case "piece_groundtorch": return Text("iron_torch");
            case "piece_groundtorch_green": return Text("green_torch");
            case "piece_groundtorch_blue": return Text("blue_torch");
            case "piece_brazierfloor02": return Text("blue_brazier");
        }
        // Unity's implicit bool checks reject both null and destroyed objects before GetPrefab and
        // GetComponent are used.
        GameObject prefabObject = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        Piece piece = prefabObject ? prefabObject.GetComponent<Piece>() : null;
        string name = piece ? NativeTerm(piece.m_name) : fallback;
        // When the game has no usable name, Rules.ConnectionName decides the final label from the
        // prefab and the fallback.
        return string.IsNullOrEmpty(name) || name.Contains("MISSING") ? Rules.ConnectionName(prefab, fallback) : name;
    }
    internal static void Initialize(Harmony value)
    {
        harmony = value;
        // Refresh can fail before the game's Localization exists; the SetupLanguage postfix
        // applies the translations later.
        try { Refresh(); }
        catch (Exception exception) { Plugin.Log.LogWarning("Localization initialization deferred until game language setup: " + exception.Message); }
        TryConfigHook();
    }

    internal static void Prepare()
    {
        try
        {
            playerLocalization = Localization.instance;
            // Failure leaves language unchanged, which is English unless a value was read earlier.
            language = playerLocalization.GetSelectedLanguage();
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Game language not ready; using English until language setup: " + exception.Message); }
    }
    internal static void Refresh()
    {
        string selected = CurrentLanguage;
        Apply(Localization.instance, selected);
    }
    private static void Apply(Localization loc, string selected)
    {
        Dictionary<string, string> words = (Dictionary<string, string>)Words.GetValue(loc);
        // The English table is the key set: a key present only in other languages is never
        // written.
        foreach (KeyValuePair<string, string> word in catalog.Languages["English"]) words["iaf_" + word.Key] = catalog.Get(selected, word.Key);
        CultureInfo culture = TranslationCatalog.Culture(selected);
        // A radius of 12 is used while the config entry has not been bound yet.
        words["iaf_desc_rack"] = catalog.Format(selected, "rack_desc", (Plugin.FuelRadius == null ? 12 : Plugin.Radius).ToString("0.#", culture));
        words["iaf_desc_lamp"] = catalog.Format(selected, "lamp_desc", (Plugin.LampFuelRadius == null ? 12 : Plugin.LampRadius).ToString("0.#", culture));
        words["iaf_desc_scuttle"] = catalog.Format(selected, "scuttle_desc", (Scuttle.Configured ? Scuttle.Radius : 12).ToString("0.#", culture));
        object cache = Cache.GetValue(loc);
        // The cache is cleared so that strings localized before this call are translated again in
        // the new language.
        if (cache != null) AccessTools.Method(cache.GetType(), "EvictAll").Invoke(cache, null);
        if (ReferenceEquals(loc, playerLocalization)) { ConnectionUi.LanguageChanged(); RefreshConfigWindow(); }
    }
    internal static void TryConfigHook()
    {
        // This stops a second patch of the same constructor and any attempt made before Initialize
        // supplied Harmony.
        if (configHooked || harmony == null) return;
        if (Chainloader.PluginInfos.TryGetValue(ConfigManagerId, out PluginInfo info) && info.Instance)
        {
            Assembly owner = info.Instance.GetType().Assembly;
            if (owner == checkedConfigAssembly) return;
            checkedConfigAssembly = owner;
            try
            {
                Type type = owner.GetType("ConfigurationManager.ConfigSettingEntry");
                if (type == null) throw new NotSupportedException("Configuration Manager's settings type was not found.");
                ConstructorInfo constructor = type.GetConstructor(new[] { typeof(ConfigEntryBase), typeof(BaseUnityPlugin) });
                if (constructor == null) throw new NotSupportedException("Configuration Manager's settings constructor is not supported.");
                // Every settings entry the manager builds from now on passes through
                // LocalizeConfig.
                harmony.Patch(constructor, postfix: new HarmonyMethod(typeof(L10n), nameof(LocalizeConfig)));
                configHooked = true;
                // The list is rebuilt so that entries created before the patch get translated
                // labels.
                RefreshConfigWindow();
            }
            catch (Exception exception) { Plugin.Log.LogWarning("Optional configuration localization unavailable: " + exception.Message); }
        }
    }

    /// <summary>
    /// Harmony binds __0 and __1 to the constructor's first and second arguments, the config entry
    /// and its owning plugin.
    /// </summary>
    private static void LocalizeConfig(object __instance, ConfigEntryBase __0, BaseUnityPlugin __1)
    {
        // Do not replace another mod's labels if Configuration Manager is installed.
        if (!(__1 is Plugin)) return;
        try
        {
            // No language file is written to config; save paths and field names stay standard.
            string section = __0.Definition.Section;
            string key = __0.Definition.Key;
            // Only the four known sections are renamed; any other section keeps its original name.
            string nSection = section == "Firewood Rack" ? Name(0) : section == "Lamplighters Barrel" ? Name(1) :
                section == "Brazier Scuttle" ? Name(2) : section == "Diagnostics" ? Text("cfg_diagnostics") : section;
            string nKey = key == "Show in build menu" ? Text("cfg_show") : key == "Fuel radius" ? Text("cfg_radius") :
                key == "Enable diagnostic logs" ? Text("cfg_logging") : key;
            // Only the three known keys get translated descriptions; other entries keep their own
            // descriptions.
            string nDescription = key == "Show in build menu" ? Text("cfg_show_desc") : key == "Fuel radius" ? Text("cfg_radius_desc") :
                key == "Enable diagnostic logs" ? Text("cfg_logging_desc") : __0.Description.Description;
            // The Category, DispName and Description properties are looked up on the base type of
            // the entry's runtime type.
            Type owner = __instance.GetType().BaseType;
            owner.GetProperty("Category").SetValue(__instance, nSection, null);
            owner.GetProperty("DispName").SetValue(__instance, nKey, null);
            owner.GetProperty("Description").SetValue(__instance, nDescription, null);
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Configuration label translation failed: " + exception.Message); }
    }

    private static void RefreshConfigWindow()
    {
        if (!configHooked) return;
        try
        {
            if (Chainloader.PluginInfos.TryGetValue(ConfigManagerId, out PluginInfo info) && info.Instance)
            {
                // Rebuilding the setting list creates new entries, so the constructor postfix
                // relabels them in the current language; nothing is called if the method is
                // absent.
                MethodInfo build = AccessTools.Method(info.Instance.GetType(), "BuildSettingList");
                build?.Invoke(info.Instance, null);
            }
        }
        catch (Exception exception) { Plugin.Log.LogWarning("Optional configuration window refresh failed: " + exception.Message); }
    }
}
