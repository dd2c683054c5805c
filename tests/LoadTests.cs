/*
 * Checks what the plug-in does at load. It registers menu options only when the RiskOfOptions
 * plug-in is registered with the chainloader, and it logs its equipment sets. The base test
 * removes that registration, so the default load builds no menu.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Host;
using RiskOfOptions;
using RiskOfOptions.Options;
using Xunit;

namespace BetterEquipmentDronePlugin.Tests;

public class LoadTests : HostTest
{
    [Fact]
    public void MenuIsBuiltOnlyWithRiskOfOptionsLoaded()
    {
        // The plug-in is destroyed and loaded again after RiskOfOptions, and the option count is
        // taken first, so only the options this load adds are checked.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Game.LoadPlugin<RiskOfOptions.RiskOfOptionsPlugin>();
        int before = ModSettingsManager.Options.Count;
        plugin = Game.LoadPlugin<BetterEquipmentDrone>();

        BaseOption[] menu = ModSettingsManager.Options.Skip(before).ToArray();
        Assert.Equal("Drones use their equipment on behalf of the player who recruited them.", ModSettingsManager.Description);
        // Ten options are added, and the only integer slider is Cooldown percent, which runs from
        // 10 to 200.
        Assert.Equal(10, menu.Length);
        IntSliderOption slider = Assert.Single(menu.OfType<IntSliderOption>());
        Assert.Equal("Cooldown percent", slider.Entry.Key);
        Assert.Equal((10, 200), (slider.Config.min, slider.Config.max));

        UnityEngine.Object.Destroy(plugin.gameObject);
        // With the RiskOfOptions entry removed again, a reload adds no options.
        Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
        before = ModSettingsManager.Options.Count;
        plugin = Game.LoadPlugin<BetterEquipmentDrone>();
        Assert.Equal(before, ModSettingsManager.Options.Count);
    }

    [Fact]
    public void LoadLogsEquipmentSetsAndSkipsUnknownNames()
    {
        // The load log shows each set with its count.
        Assert.Contains("Kept at vanilla behaviour (13): DroneShockDamage, CommandMissile, PassiveHealing,", log.ToString());
        Assert.Contains("Applied to drone as well as owner (3): Cleanse, Fruit, GainArmor", log.ToString());

        // An unknown name is logged as a warning and skipped, while Meteor is added, so the
        // dual-apply count goes from 3 to 4.
        Set("DualApply", "ExtraDualApplyEquipment", "Meteor, NoSuchThing");
        Game.Load();
        Assert.Contains("[Warning:BetterEquipmentDrone] ExtraDualApplyEquipment: unknown equipment name 'NoSuchThing'.", log.ToString());
        Assert.Contains("Applied to drone as well as owner (4): Cleanse, Fruit, GainArmor, Meteor", log.ToString());
    }
}
