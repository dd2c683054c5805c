// Plays the host's part: loads Risk of Options and the plug-in, loads the game, steps a frame,
// prints the mod menu the plug-in built, plays one short scene and unloads the plug-in.
using BetterEquipmentDronePlugin;
using Host;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;

Game.LoadPlugin<RiskOfOptionsPlugin>();
BetterEquipmentDrone plugin = Game.LoadPlugin<BetterEquipmentDrone>();
Game.Load();
Game.Step();

System.Console.WriteLine($"Mod menu: {ModSettingsManager.Description}");
foreach (BaseOption option in ModSettingsManager.Options)
{
    string range = option is IntSliderOption slider ? $" ({slider.Config.min} to {slider.Config.max})" : "";
    System.Console.WriteLine($"  {option.GetType().Name} {option.Entry.Key}: {option.Entry.BoxedValue}{range}");
}

// A player buys an Equipment Drone, and the drone uses Fruit.
CharacterMaster player = Game.SpawnPlayer("Commando");
CharacterMaster drone = Game.BuyDrone(player);
drone.inventory.SetEquipmentIndex(RoR2Content.Equipment.Fruit.equipmentIndex, false);
drone.GetBody().equipmentSlot.ExecuteIfReady();
foreach (var use in EquipmentSlot.uses)
{
    System.Console.WriteLine($"{use.equipment.name} used on {use.user.name}");
}

UnityEngine.Object.Destroy(plugin.gameObject);
System.Console.WriteLine("Plug-in unloaded.");
