using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Host;
using RoR2;
using UnityEngine.Networking;
using Xunit;

// The plug-in's hooks and settings are static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterEquipmentDronePlugin.Tests;

/// Each test starts from an empty scene with the plug-in loaded by the host and the game loaded.
public abstract class HostTest : IDisposable
{
    protected readonly StringWriter log = new();
    protected BetterEquipmentDrone plugin;

    protected HostTest()
    {
        Game.Clear();
        NetworkServer.active = true;
        Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
        System.Console.SetOut(log);
        plugin = Game.LoadPlugin<BetterEquipmentDrone>();
        Game.Load();
    }

    public void Dispose() => Game.Clear();

    /// Changes a setting through its entry, as the host's menu does.
    protected void Set<T>(string section, string key, T value) => plugin.Config.Bind(section, key, value, "").Value = value;

    protected static CharacterMaster Hold(CharacterMaster master, EquipmentDef equipment, byte charges = 1)
    {
        master.inventory.SetEquipment(new EquipmentState { equipmentIndex = equipment.equipmentIndex, charges = charges }, 0, 0);
        return master;
    }

    protected static bool Use(CharacterMaster master) => master.GetBody().equipmentSlot.ExecuteIfReady();

    /// The bodies that this equipment was used by, in order.
    protected static string UsedOn(EquipmentDef equipment) =>
        string.Join(", ", EquipmentSlot.uses.Where(use => use.equipment == equipment).Select(use => use.user.name));
}
