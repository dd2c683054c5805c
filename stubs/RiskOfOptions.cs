// Small working replacement for the Risk of Options library plug-in: a mod settings menu that keeps
// the description and the options a mod gives it. Each option holds its config entry, so a value
// set through the menu is the setting itself. The host loads it as a plug-in with its usual GUID.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;

namespace RiskOfOptions
{
    [BepInPlugin("com.rune580.riskofoptions", "RiskOfOptions", "1.0.0")]
    public class RiskOfOptionsPlugin : BaseUnityPlugin
    {
    }

    public static class ModSettingsManager
    {
        public static string Description { get; private set; }
        public static readonly List<BaseOption> Options = new List<BaseOption>();

        public static void SetModDescription(string description) => Description = description;

        public static void AddOption(BaseOption option) => Options.Add(option);
    }
}

namespace RiskOfOptions.Options
{
    public abstract class BaseOption
    {
        protected BaseOption(ConfigEntryBase configEntry)
        {
            Entry = configEntry;
        }

        public ConfigEntryBase Entry { get; }
    }

    public class CheckBoxOption : BaseOption
    {
        public CheckBoxOption(ConfigEntry<bool> configEntry) : base(configEntry)
        {
        }
    }

    public class KeyBindOption : BaseOption
    {
        public KeyBindOption(ConfigEntry<KeyboardShortcut> configEntry) : base(configEntry)
        {
        }
    }

    public class IntSliderOption : BaseOption
    {
        public IntSliderOption(ConfigEntry<int> configEntry, IntSliderConfig config) : base(configEntry)
        {
            Config = config;
        }

        public IntSliderConfig Config { get; }
    }
}

namespace RiskOfOptions.OptionConfigs
{
    public class IntSliderConfig
    {
        public int min;
        public int max;
    }
}
