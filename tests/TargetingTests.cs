/*
 * Checks which target aimed drone equipment picks. The owner's crosshair and the drone's facing
 * point at different places, so the positions used by Pickup and Boss show which aim was followed.
 * IndicatorShown returns the single visible indicator, or "none". It also requires that the
 * indicator be shown to the owner's body.
 */
using System.Linq;
using Host;
using RoR2;
using UnityEngine;
using Xunit;

namespace BetterEquipmentDronePlugin.Tests;

/// The owner stands at the origin aiming along +z; their drone stands at (5, 0, 0) facing +x.
public class TargetingTests : HostTest
{
    private readonly CharacterMaster player;
    private readonly CharacterMaster drone;

    public TargetingTests()
    {
        player = Game.SpawnPlayer("Commando");
        drone = Game.BuyDrone(player);
        drone.GetBody().transform.position = new Vector3(5f, 0f, 0f);
        drone.GetBody().inputBank.aimDirection = new Vector3(1f, 0f, 0f);
    }

    private static GenericPickupController Pickup(float x, float z)
    {
        GameObject pickupObject = new("Pickup");
        pickupObject.transform.position = new Vector3(x, 0f, z);
        GenericPickupController pickup = pickupObject.AddComponent<GenericPickupController>();
        pickup.pickupDisplay = pickupObject.AddComponent<PickupDisplay>();
        return pickup;
    }

    private static CharacterBody Boss(float x, float z, bool dropsItem = true)
    {
        CharacterBody boss = Game.Spawn("Boss", team: TeamIndex.Monster).GetBody();
        boss.transform.position = new Vector3(x, 0f, z);
        // A null drop table makes a boss that gives no item reward.
        boss.gameObject.AddComponent<DeathRewards>().bossDropTable = dropsItem ? new PickupDropTable() : null;
        return boss;
    }

    private string IndicatorShown()
    {
        Indicator indicator = Indicator.shown.SingleOrDefault();
        // An indicator that belongs to any body other than the owner's fails the test.
        Assert.True(indicator == null || indicator.owner == player.GetBody().gameObject);
        return indicator == null ? "none" : $"{indicator.visualizerPrefab.name} on {indicator.targetTransform.name}";
    }

    private void PressOwnersKey() => player.GetBody().equipmentSlot.ExecuteIfReady();

    [Fact]
    public void RecyclerTargetsThePickupUnderTheOwnersCrosshair()
    {
        // Waiting is turned off so the drone fires on its own through Use.
        Set("General", "Aimed drone equipment waits for you", false);
        Hold(drone, RoR2Content.Equipment.Recycle);
        // The pickup at (0, 10) lies on the owner's +z aim, and the one at (15, 0) lies on the
        // drone's +x facing.
        GenericPickupController underCrosshair = Pickup(0f, 10f);
        GenericPickupController facedByDrone = Pickup(15f, 0f);
        underCrosshair.name = "CrosshairPickup";

        Game.Step();
        Assert.Equal("Prefabs/RecyclerIndicator on CrosshairPickup", IndicatorShown());
        Assert.True(Use(drone));
        Assert.True(underCrosshair.Recycled);
        Assert.False(facedByDrone.Recycled);

        // Once that pickup has been recycled, a fresh Recycle shows the bad indicator on the same
        // pickup.
        Hold(drone, RoR2Content.Equipment.Recycle);
        Game.Step();
        Assert.Equal("Prefabs/RecyclerBadIndicator on CrosshairPickup", IndicatorShown());

        // While the plug-in is off, no indicator is shown.
        Set("General", "Enabled", false);
        Game.Step();
        Assert.Equal("none", IndicatorShown());
        Set("General", "Enabled", true);

        // With no pickup left, no indicator is shown.
        Object.Destroy(underCrosshair.gameObject);
        Game.Step();
        Assert.Equal("none", IndicatorShown());
    }

    [Fact]
    public void TricornTargetsTheRewardingBossUnderTheOwnersCrosshair()
    {
        Hold(drone, DLC1Content.Equipment.BossHunter);
        // The three nearer bosses on the aim line are ruled out because one drops nothing, one is
        // immune and one is dead. The boss at (1, 40), slightly off the line, is picked.
        Boss(0f, 20f, dropsItem: false);
        Boss(0f, 25f).AddTimedBuff(RoR2Content.Buffs.Immune, 100f);
        Boss(0f, 30f).healthComponent.health = 0f;
        CharacterBody rewarding = Boss(1f, 40f);
        rewarding.name = "RewardingBoss";
        CharacterBody besideDrone = Boss(5f, -2f);

        Game.Step();
        Assert.Equal("Prefabs/BossHunterIndicator on RewardingBoss", IndicatorShown());

        // Without the owner's aim, no indicator is shown and the drone picks the boss at (5, -2)
        // beside it. Using Tricorn turns it into BossHunterConsumed.
        Set("General", "Tricorn aims with its owner", false);
        Game.Step();
        Assert.Equal("none", IndicatorShown());
        Assert.True(Use(drone));
        Assert.Same(besideDrone, EquipmentSlot.uses.Single().target);
        Assert.Equal(DLC1Content.Equipment.BossHunterConsumed.equipmentIndex, drone.inventory.currentEquipmentIndex);
    }

    [Fact]
    public void WoodspriteTargetsTheMostInjuredLivingPlayerOnItsTeam()
    {
        Hold(drone, RoR2Content.Equipment.PassiveHealing);
        // The Huntress at 30 health is more injured than the owner at 60. The dead Loader and the
        // Monster-team Bandit are not eligible.
        player.GetBody().healthComponent.health = 60f;
        CharacterBody injured = Game.SpawnPlayer("Huntress").GetBody();
        injured.healthComponent.health = 30f;
        Game.SpawnPlayer("Loader").GetBody().healthComponent.health = 0f;
        Game.SpawnPlayer("Bandit").GetBody().teamComponent.teamIndex = TeamIndex.Monster;

        Game.Step();
        Use(drone);
        Assert.Same(injured, EquipmentSlot.uses.Single().target);
    }

    [Fact]
    public void AimedDroneEquipmentWaitsForTheOwnersKey()
    {
        Hold(drone, RoR2Content.Equipment.Recycle);
        GenericPickupController pickup = Pickup(0f, 10f);
        // The owner holds Fruit with no charges. Their key still fires the drone's waiting
        // Recycle, and the drone's own Use is refused.
        Hold(player, RoR2Content.Equipment.Fruit, charges: 0);

        Assert.False(Use(drone));
        Assert.False(pickup.Recycled);

        PressOwnersKey();
        Assert.True(pickup.Recycled);
        Assert.Equal(0, drone.GetBody().equipmentSlot.stock);
    }

    [Fact]
    public void TricornThroughTheOwnerKeepsTheOwnersEquipment()
    {
        Hold(drone, DLC1Content.Equipment.BossHunter);
        Hold(player, RoR2Content.Equipment.Fruit);
        // The owner holds equipment in three slot and set positions, so any of them being replaced
        // would show in the snapshot.
        player.inventory.SetEquipment(new EquipmentState { equipmentIndex = RoR2Content.Equipment.Meteor.equipmentIndex }, 1, 0);
        player.inventory.SetEquipment(new EquipmentState { equipmentIndex = RoR2Content.Equipment.Cleanse.equipmentIndex }, 0, 1);
        string ownersEquipment = OwnersEquipment();

        // With no boss to aim at, the owner's key leaves Tricorn and its charge on the drone and
        // the owner's equipment unchanged.
        PressOwnersKey();
        Assert.Equal(DLC1Content.Equipment.BossHunter.equipmentIndex, drone.inventory.currentEquipmentIndex);
        Assert.Equal(1, drone.GetBody().equipmentSlot.stock);
        Assert.Equal(ownersEquipment, OwnersEquipment());

        CharacterBody boss = Boss(0f, 20f);
        // On a kill, the owner's equipment is unchanged, no transform notification is queued, and
        // only the drone's Tricorn becomes consumed.
        PressOwnersKey();
        Assert.False(boss.healthComponent.alive);
        Assert.Equal(ownersEquipment, OwnersEquipment());
        Assert.Empty(CharacterMasterNotificationQueue.transformNotifications);
        Assert.Equal(DLC1Content.Equipment.BossHunterConsumed.equipmentIndex, drone.inventory.currentEquipmentIndex);
    }

    [Fact]
    public void TricornThroughAnOwnerWithoutEquipmentLeavesTheOwnerEmptyHanded()
    {
        Hold(drone, DLC1Content.Equipment.BossHunter);
        CharacterBody boss = Boss(0f, 20f);
        PressOwnersKey();
        Assert.False(boss.healthComponent.alive);
        // An owner with no equipment still has none after the drone's Tricorn is used through
        // them.
        Assert.Equal(EquipmentIndex.None, player.inventory.currentEquipmentIndex);
    }

    /// <summary>
    /// Takes a snapshot of the owner's equipment at slot 0 set 0, slot 0 set 1 and slot 1 set 0,
    /// for comparison before and after.
    /// </summary>
    private string OwnersEquipment() => string.Join(", ",
        new (uint slot, uint set)[] { (0, 0), (0, 1), (1, 0) }.Select(at => player.inventory.GetEquipment(at.slot, at.set).equipmentIndex));
}
