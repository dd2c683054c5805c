/*
 * Checks where drone equipment takes effect. Game.BuyDrone gives the drone a
 * DroneEquipmentOwnership that records its player. Hold sets an equipment with charges, Use fires
 * it, and EquipmentSlot.uses records which body each use landed on, which UsedOn reads back.
 * Settings change mid-test through Set. Some tests call Game.Load again so that list settings are
 * read again.
 */
using Host;
using RoR2;
using Xunit;

namespace BetterEquipmentDronePlugin.Tests;

public class DroneTests : HostTest
{
    private readonly CharacterMaster player;

    public DroneTests() => player = Game.SpawnPlayer("Commando");

    [Fact]
    public void BuyingADroneRecordsItsPlayerOwnerThroughMinionChains()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        Assert.Same(player, drone.GetComponent<DroneEquipmentOwnership>().RememberedOwner);

        // The owner is followed through minion chains: a turret's drone is credited to the player
        // who owns the turret.
        CharacterMaster turret = Game.Spawn("Turret", player);
        CharacterMaster turretsDrone = Game.BuyDrone(turret);
        Assert.Same(player, turretsDrone.GetComponent<DroneEquipmentOwnership>().RememberedOwner);
    }

    [Fact]
    public void OnlyEquipmentDronesAreManagedWithoutAffectAllDrones()
    {
        // With AffectAllDrones off, the equipment drone's Meteor still goes to the player, but the
        // gunner drone's Meteor fires on the gunner itself.
        Set("General", "AffectAllDrones", false);
        Use(Hold(Game.BuyDrone(player), RoR2Content.Equipment.Meteor));
        Use(Hold(Game.Spawn("GunnerDrone", player), RoR2Content.Equipment.Meteor));
        Assert.Equal("CommandoBody, GunnerDroneBody", UsedOn(RoR2Content.Equipment.Meteor));
    }

    [Fact]
    public void DroneEquipmentFiresOnTheOwnerTheDroneOrBoth()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        Assert.True(Use(Hold(drone, RoR2Content.Equipment.Meteor)));
        Assert.True(Use(Hold(drone, RoR2Content.Equipment.PassiveHealing)));
        Assert.True(Use(Hold(drone, RoR2Content.Equipment.Fruit)));
        // The three equipments show the three routes: Meteor goes to the owner only,
        // PassiveHealing stays on the drone, and Fruit is applied to both.
        Assert.Equal("CommandoBody", UsedOn(RoR2Content.Equipment.Meteor));
        Assert.Equal("EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.PassiveHealing));
        Assert.Equal("CommandoBody, EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Fruit));
        // Each Hold gives one charge and each use spends it, so the drone's stock ends at 0.
        Assert.Equal(0, drone.GetBody().equipmentSlot.stock);

        // Clearing the record first means UsedOn sees only the use that follows.
        EquipmentSlot.uses.Clear();
        Set("DualApply", "ExtraDualApplyEquipment", "Meteor");
        // Reloading is what makes the new ExtraDualApplyEquipment list take effect, so Meteor then
        // lands on both bodies.
        Game.Load();
        Use(Hold(drone, RoR2Content.Equipment.Meteor));
        Assert.Equal("CommandoBody, EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Meteor));
    }

    [Fact]
    public void EquipmentStaysOnTheDroneWhenItCannotGoToTheOwner()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        // A dead owner cannot receive Fruit, so it stays on the drone. Health is restored
        // afterwards so the later cases test only their own setting.
        player.GetBody().healthComponent.health = 0f;
        Use(Hold(drone, RoR2Content.Equipment.Fruit));
        player.GetBody().healthComponent.health = 100f;

        // With MeteoriteFromOwner off, Meteor stays on the drone.
        Set("General", "MeteoriteFromOwner", false);
        Use(Hold(drone, RoR2Content.Equipment.Meteor));

        // Turning the plug-in off leaves every use on the drone.
        Set("General", "Enabled", false);
        Use(Hold(drone, RoR2Content.Equipment.Cleanse));

        Assert.Equal("EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Fruit));
        Assert.Equal("EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Meteor));
        Assert.Equal("EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Cleanse));
    }

    [Fact]
    public void VerboseLoggingAddsTheRedirectLine()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        Use(Hold(drone, RoR2Content.Equipment.Meteor));
        Assert.DoesNotContain("Redirected", log.ToString());

        Set("Debug", "VerboseLogging", true);
        Use(Hold(drone, RoR2Content.Equipment.Meteor));
        // The verbose line names the equipment, the drone body and the owner, and shows whether
        // the use was dual-applied and whether it was performed.
        Assert.Contains("Redirected 'Meteor' from drone 'EquipmentDroneMasterBody' to 'Commando' (dual=False, performed=True).", log.ToString());
    }

    [Fact]
    public void WarHornEnergizesTheOwnerWhenTheirDroneUsesEquipment()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        // With two War Horns, the owner is expected to get about 12 seconds of Energized from the
        // drone's use.
        player.inventory.GiveItemPermanent(RoR2Content.Items.EnergizedOnEquipmentUse, 2);
        Use(Hold(drone, RoR2Content.Equipment.Fruit));
        Assert.Equal(12f, player.GetBody().GetBuffTimeLeft(RoR2Content.Buffs.Energized), 3);

        CharacterMaster otherPlayer = Game.SpawnPlayer("Huntress");
        otherPlayer.inventory.GiveItemPermanent(RoR2Content.Items.EnergizedOnEquipmentUse, 1);
        // With WarHornBuffsOwner off, the other player's War Horn gives them no buff when their
        // drone uses equipment.
        Set("ItemMirroring", "WarHornBuffsOwner", false);
        Use(Hold(Game.BuyDrone(otherPlayer), RoR2Content.Equipment.Fruit));
        Assert.False(otherPlayer.GetBody().HasBuff(RoR2Content.Buffs.Energized));
    }

    [Fact]
    public void DroneCooldownFollowsTheOwnerTimesThePercent()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        player.inventory.GiveItemPermanent(RoR2Content.Items.EquipmentMagazine, 2);
        Set("Cooldown", "Cooldown percent", 50);
        // Two Fuel Cells give the owner a scale of 0.85 × 0.85 = 0.7225, and 50 percent of that is
        // 0.36125.
        Assert.Equal(0.36125f, drone.inventory.CalculateEquipmentCooldownScale(), 5);

        Set("Cooldown", "Match owner cooldown", false);
        // Without matching the owner, the scale is the percent alone.
        Assert.Equal(0.5f, drone.inventory.CalculateEquipmentCooldownScale(), 5);

        Set("Cooldown", "Cooldown percent", 1000);
        // 1000 percent is expected to come out as a scale of 2, the same 200 that tops the menu
        // slider.
        Assert.Equal(2f, drone.inventory.CalculateEquipmentCooldownScale(), 5);
    }

    [Fact]
    public void OwnerItemsAreMirroredButHandGivenItemsAreKept()
    {
        ItemDef fuelCell = RoR2Content.Items.EquipmentMagazine;
        CharacterMaster drone = Game.BuyDrone(player);
        player.inventory.GiveItemPermanent(fuelCell, 2);
        // After a second, the owner's two Fuel Cells are mirrored onto the drone.
        Game.Step(1f);
        Assert.Equal(2, drone.inventory.GetItemCountPermanent(fuelCell));

        drone.inventory.GiveItemPermanent(fuelCell, 1);
        player.inventory.RemoveItemPermanent(fuelCell, 2);
        Game.Step(0.5f);
        // Half a second after the owner drops the cells, the drone still holds 2 mirrored cells
        // plus 1 given by hand. The next half second removes only the mirrored ones.
        Assert.Equal(3, drone.inventory.GetItemCountPermanent(fuelCell));
        Game.Step(0.5f);
        Assert.Equal(1, drone.inventory.GetItemCountPermanent(fuelCell));

        // With mirroring off, a newly gained owner item is not copied.
        Set("ItemMirroring", "MirrorOwnerItems", false);
        player.inventory.GiveItemPermanent(RoR2Content.Items.Talisman, 1);
        Game.Step(1f);
        Assert.Equal(0, drone.inventory.GetItemCountPermanent(RoR2Content.Items.Talisman));
    }

    [Fact]
    public void AfterUnloadingDroneEquipmentFiresOnTheDrone()
    {
        CharacterMaster drone = Game.BuyDrone(player);
        // Destroying the plug-in's object unloads it, so drone equipment then fires on the drone
        // again.
        UnityEngine.Object.Destroy(plugin.gameObject);
        Use(Hold(drone, RoR2Content.Equipment.Meteor));
        Assert.Equal("EquipmentDroneMasterBody", UsedOn(RoR2Content.Equipment.Meteor));
    }
}
