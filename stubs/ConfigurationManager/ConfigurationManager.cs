// Stand-in for the ConfigurationManager plugin: it lists every bound setting of every loaded plugin
// with a category, a display name and a description, as its settings window shows them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace ConfigurationManager
{
    public abstract class SettingEntryBase
    {
        public string Category { get; set; }
        public string DispName { get; set; }
        public string Description { get; set; }
    }

    public sealed class ConfigSettingEntry : SettingEntryBase
    {
        /// <summary>
        /// The owner and the entry's tags go unused here, so tag attributes never change the
        /// category, name or description, unlike ConfigurationManager, which applies them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigSettingEntry(ConfigEntryBase entry, BaseUnityPlugin owner)
        {
            Category = entry.Definition.Section;
            DispName = entry.Definition.Key;
            Description = entry.Description.Description;
        }
    }

    [BepInPlugin(GUID, "Configuration Manager", "18.0")]
    public sealed class ConfigurationManager : BaseUnityPlugin
    {
        public const string GUID = "com.bepis.bepinex.configurationmanager";
        public List<SettingEntryBase> Settings { get; } = new List<SettingEntryBase>();

        void Awake() => Config.Bind("General", "Show advanced", false, "Show settings marked as advanced.");

        public void BuildSettingList()
        {
            Settings.Clear();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (info.Instance)
                    foreach (var pair in info.Instance.Config) Settings.Add(new ConfigSettingEntry(pair.Value, info.Instance));
        }
    }
}
