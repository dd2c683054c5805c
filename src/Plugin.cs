/*
 * Entry point of a BepInEx plugin that binds every setting, adds some of them to the Risk of
 * Options menu when that mod is present, and starts and stops each feature module. Awake sets up
 * logging first, then config, then the menu entries, then subscribes OnGameLoaded. It then runs
 * each module's Init through RunModule, so one module that throws is logged and the others still
 * start. Once the game has loaded, the drone master index is looked up and the equipment and item
 * lists are built. Each frame, Update drives item mirroring and the Crowdfunder key, and OnDestroy
 * calls each module's Dispose and removes the load handler. The static Log wrapper is shared by
 * all modules.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using RiskOfOptions.OptionConfigs;
using RoR2;
using UnityEngine;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace BetterEquipmentDronePlugin
{
    /// <summary>
    /// The attribute takes the plugin's identity from the constants below. The soft dependency lets
    /// the plugin load with or without Risk of Options, and its menu API is only called after
    /// Chainloader confirms it is loaded.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    public class BetterEquipmentDrone : BaseUnityPlugin
    {
        public const string PluginGUID = "Wrenfield.BetterEquipmentDrone";
        public const string PluginAuthor = "Wrenfield";
        public const string PluginName = "BetterEquipmentDrone";
        public const string PluginVersion = "1.0.2";

        /// <summary>
        /// Config entries are static so every module can read them directly. They stay null until
        /// BindConfig runs in Awake, which is why Log.Debug checks for null.
        /// </summary>
        internal static ConfigEntry<bool> modEnabled;
        internal static ConfigEntry<bool> allDrones;
        internal static ConfigEntry<bool> useDefaultDualApply;
        internal static ConfigEntry<string> extraDualApplyEquipment;
        internal static ConfigEntry<bool> cardCoversAllPlayers;
        internal static ConfigEntry<bool> tricornAimsWithOwner;
        internal static ConfigEntry<bool> meteoriteFromOwner;
        internal static ConfigEntry<bool> manualAimedEquipment;
        internal static ConfigEntry<bool> matchOwnerCooldown;
        internal static ConfigEntry<int> cooldownPercent;
        internal static ConfigEntry<KeyboardShortcut> droneCrowdfunderKey;
        internal static ConfigEntry<bool> mirrorOwnerItems;
        internal static ConfigEntry<string> mirroredItems;
        internal static ConfigEntry<bool> warHornBuffsOwner;
        internal static ConfigEntry<bool> verboseLogging;

        /// <summary>
        /// The config range and the menu slider both use these bounds, so the two cannot drift
        /// apart.
        /// </summary>
        private const int CooldownPercentMin = 10;
        private const int CooldownPercentMax = 200;

        /// <summary>
        /// This stays none until OnGameLoaded finds the Equipment Drone master. If that lookup
        /// fails, it keeps this value and a warning reports that the vanilla-drone-only mode is
        /// inactive.
        /// </summary>
        internal static MasterCatalog.MasterIndex equipmentDroneIndex = MasterCatalog.MasterIndex.none;

        private void Awake()
        {
            // Logging is set up first because everything after it, including module failures,
            // reports through Log, and Log drops any call made before Init.
            Log.Init(Logger);
            BindConfig();
            // Menu entries are added only when Risk of Options is actually loaded. Without it the
            // settings still exist in the config file.
            if (Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions"))
            {
                SetupRiskOfOptions();
            }

            // The catalogs do not exist yet at this point. Everything that needs them is
            // deferred until the game has finished loading, and every module is isolated so
            // a failure there cannot stop the others from registering their hooks.
            RoR2Application.onLoad += OnGameLoaded;

            // Modules start in the same order that OnDestroy disposes them. Each Init runs in its
            // own RunModule call, so a throw leaves only that module inactive.
            RunModule("EquipmentRedirector", "start", EquipmentRedirector.Init);
            RunModule("MultiShopCardSupport", "start", MultiShopCardSupport.Init);
            RunModule("CrowdfunderSupport", "start", CrowdfunderSupport.Init);
            RunModule("DroneTargeting", "start", DroneTargeting.Init);
            RunModule("DroneCooldown", "start", DroneCooldown.Init);
            RunModule("ManualTrigger", "start", ManualTrigger.Init);
            RunModule("TricornSupport", "start", TricornSupport.Init);

            Log.Info($"{PluginName} {PluginVersion} loaded.");
        }

        /// <summary>
        /// Runs one lifecycle step and turns any exception into a warning that names the module,
        /// the verb ("start" or "stop") and the exception type and message. For example:
        /// "DroneTargeting failed to start and stays inactive: NullReferenceException: ...".
        /// Nothing is rethrown.
        /// </summary>
        private static void RunModule(string module, string verb, System.Action action)
        {
            try
            {
                action();
            }
            catch (System.Exception e)
            {
                Log.Warning($"{module} failed to {verb} and stays inactive: {e.GetType().Name}: {e.Message}");
            }
        }

        /// <summary>
        /// Binds every entry to the plugin's config file, grouped into the General, DualApply,
        /// Cooldown, Crowdfunder, ItemMirroring and Debug sections. A default is used only when the
        /// file has no value for that key.
        /// </summary>
        private void BindConfig()
        {
            modEnabled = Config.Bind("General", "Enabled", true,
                "Master switch. When off, drone equipment behaves exactly like vanilla.");

            allDrones = Config.Bind("General", "AffectAllDrones", true,
                "Apply to every AI minion whose owner is a player. When off, only the vanilla Equipment Drone is affected.");

            useDefaultDualApply = Config.Bind("DualApply", "UseDefaultDualApply", true,
                "Fire self-affecting equipment on the drone as well as the owner, so the drone also gets the heal, the cleanse or the armour and stays alive to keep firing.");

            extraDualApplyEquipment = Config.Bind("DualApply", "ExtraDualApplyEquipment", "",
                "Comma-separated internal equipment names to additionally fire on both bodies. Resolved names are printed to the log.");

            matchOwnerCooldown = Config.Bind("Cooldown", "Match owner cooldown", true,
                "If enabled, a drone's equipment recharges exactly as fast as its owner's. If disabled, the drone recharges from its own items like vanilla.");

            // Declared with the range 10 to 200 from the shared constants, and 100 as the neutral
            // default.
            cooldownPercent = Config.Bind("Cooldown", "Cooldown percent", 100,
                new ConfigDescription(
                    "Drone equipment cooldown as a percent of the source above. 100 leaves it unchanged, 50 recharges twice as fast, 200 twice as slow.",
                    new AcceptableValueRange<int>(CooldownPercentMin, CooldownPercentMax)));

            manualAimedEquipment = Config.Bind("General", "Aimed drone equipment waits for you", true,
                "A drone holds Recycler and Trophy Hunter's Tricorn until you press the equipment key, instead of firing the moment a target crosses your crosshair. Turn off to let the drone use them on its own.");

            tricornAimsWithOwner = Config.Bind("General", "Tricorn aims with its owner", true,
                "A drone's Trophy Hunter's Tricorn picks the boss under the owner's crosshair and shows an indicator over it. Turn off to leave it aiming on its own. Recycler always follows the owner's crosshair; without that it has nothing to aim by.");

            meteoriteFromOwner = Config.Bind("General", "MeteoriteFromOwner", true,
                "A drone's Glowing Meteorite uses the owner's damage and rains around the owner. Off leaves it on the drone like vanilla.");

            cardCoversAllPlayers = Config.Bind("General", "ExecutiveCardCoversAllPlayers", true,
                "One drone's Executive Card covers every player's purchases. Off means a drone only serves its own owner.");

            // Defaults to G with no modifiers. Update polls it every frame.
            droneCrowdfunderKey = Config.Bind("Crowdfunder", "DroneCrowdfunder", new KeyboardShortcut(KeyCode.G),
                "Toggles whether your own drones fire The Crowdfunder, paying per bullet from your gold. Vanilla leaves it inert on a drone because a minion master has no money. Every player with the mod gets their own toggle; it starts off on each run.");

            mirrorOwnerItems = Config.Bind("ItemMirroring", "MirrorOwnerItems", true,
                "Copy the owner's equipment-related items onto their drones, so the player's Fuel Cells and Gesture of the Drowned speed up the drone's equipment too.");

            // The default is five internal item names, stored as one comma-separated string.
            mirroredItems = Config.Bind("ItemMirroring", "MirroredItems",
                "EquipmentMagazine, AutoCastEquipment, RandomEquipmentTrigger, MoreMissile, Talisman",
                "Comma-separated internal item names to copy. Defaults are Fuel Cell, Gesture of the Drowned, Bottled Chaos, Pocket I.C.B.M. and Soulbound Catalyst. Only items whose whole effect is about equipment belong here; anything else also buffs the drone itself.");

            warHornBuffsOwner = Config.Bind("ItemMirroring", "WarHornBuffsOwner", true,
                "Give the owner the War Horn attack speed when their drone fires equipment. War Horn is not copied to the drone, because vanilla would then buff the drone instead.");

            verboseLogging = Config.Bind("Debug", "VerboseLogging", false,
                "Log every redirected equipment activation. Noisy; for troubleshooting only.");
        }

        /// <summary>
        /// Adds only some settings to the in-game menu. AffectAllDrones, the two dual-apply
        /// entries, MirroredItems and VerboseLogging are not registered here, so they are left to
        /// the config file.
        /// </summary>
        private void SetupRiskOfOptions()
        {
            ModSettingsManager.SetModDescription("Drones use their equipment on behalf of the player who recruited them.");

            ModSettingsManager.AddOption(new CheckBoxOption(modEnabled));
            ModSettingsManager.AddOption(new CheckBoxOption(matchOwnerCooldown));
            // The slider uses the same 10 to 200 bounds as the config range.
            ModSettingsManager.AddOption(new IntSliderOption(cooldownPercent, new IntSliderConfig
            {
                min = CooldownPercentMin,
                max = CooldownPercentMax
            }));
            ModSettingsManager.AddOption(new CheckBoxOption(manualAimedEquipment));
            ModSettingsManager.AddOption(new CheckBoxOption(tricornAimsWithOwner));
            ModSettingsManager.AddOption(new CheckBoxOption(meteoriteFromOwner));
            ModSettingsManager.AddOption(new CheckBoxOption(mirrorOwnerItems));
            ModSettingsManager.AddOption(new CheckBoxOption(warHornBuffsOwner));
            ModSettingsManager.AddOption(new KeyBindOption(droneCrowdfunderKey));
            ModSettingsManager.AddOption(new CheckBoxOption(cardCoversAllPlayers));
        }

        /// <summary>
        /// Runs once the catalogs exist. The lookup goes from name to index with FindMasterIndex,
        /// then to a prefab with GetMasterPrefab, and the index is read back from the prefab's
        /// CharacterMaster. A missing prefab and a missing component both fall through to the
        /// warning.
        /// </summary>
        private void OnGameLoaded()
        {
            GameObject masterPrefab = MasterCatalog.GetMasterPrefab(MasterCatalog.FindMasterIndex("EquipmentDroneMaster"));
            if (masterPrefab && masterPrefab.TryGetComponent<CharacterMaster>(out CharacterMaster drone))
            {
                equipmentDroneIndex = drone.masterIndex;
            }
            else
            {
                Log.Warning("EquipmentDroneMaster not found; the AffectAllDrones=false mode will be inactive.");
            }

            // Both list builders need loaded catalogs, which is why they run here and not in
            // Awake.
            EquipmentRedirector.BuildEquipmentSets();
            ItemMirroring.BuildItemList();
        }

        private void Update()
        {
            // Item mirroring is advanced every frame by the time elapsed since the last frame, in
            // seconds.
            ItemMirroring.Tick(Time.deltaTime);

            // The per-drone Crowdfunder toggle. IsDown reads the rebindable value, so a
            // rebind made in Risk of Options takes effect immediately.
            if (droneCrowdfunderKey != null && droneCrowdfunderKey.Value.IsDown())
            {
                CrowdfunderSupport.SubmitToggleForLocalPlayer();
            }
        }

        /// <summary>
        /// Stops the modules in the same order they started, each isolated by RunModule, then
        /// removes the load handler that Awake subscribed.
        /// </summary>
        private void OnDestroy()
        {
            RunModule("EquipmentRedirector", "stop", EquipmentRedirector.Dispose);
            RunModule("MultiShopCardSupport", "stop", MultiShopCardSupport.Dispose);
            RunModule("CrowdfunderSupport", "stop", CrowdfunderSupport.Dispose);
            RunModule("DroneTargeting", "stop", DroneTargeting.Dispose);
            RunModule("DroneCooldown", "stop", DroneCooldown.Dispose);
            RunModule("ManualTrigger", "stop", ManualTrigger.Dispose);
            RunModule("TricornSupport", "stop", TricornSupport.Dispose);
            RoR2Application.onLoad -= OnGameLoaded;
        }
    }

    /// <summary>
    /// A thin wrapper over the plugin's ManualLogSource, so modules can log without holding a
    /// reference to the plugin. Every call does nothing until Init has stored the logger.
    /// </summary>
    internal static class Log
    {
        private static BepInEx.Logging.ManualLogSource _logger;

        internal static void Init(BepInEx.Logging.ManualLogSource logger)
        {
            _logger = logger;
        }

        internal static void Info(object data) => _logger?.LogInfo(data);
        internal static void Warning(object data) => _logger?.LogWarning(data);
        /// <summary>
        /// Verbose messages are written at Info level, and only when the VerboseLogging entry
        /// exists and is on. Before BindConfig the entry is null, so nothing is written.
        /// </summary>
        internal static void Debug(object data)
        {
            if (BetterEquipmentDrone.verboseLogging != null && BetterEquipmentDrone.verboseLogging.Value)
                _logger?.LogInfo(data);
        }
    }
}
