/*
 * Tests when a drone holding the multishop card covers a multishop purchase. The constructor gives
 * a player 100 gold and a drone with the card at 2 charges, and wires three 50-gold terminals to
 * one controller. Buy always uses the first terminal, and AssertCovered compares the buyer's
 * money, the other two terminals' availability and the drone's charges against the covered and
 * uncovered outcomes.
 */
using Host;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace BetterEquipmentDronePlugin.Tests;

/// A player with 100 gold buys from the first of three multishop terminals at 50 gold each.
public class CardTests : HostTest
{
    private readonly CharacterMaster player;
    private readonly CharacterMaster drone;
    private readonly MultiShopController multiShop;

    public CardTests()
    {
        player = Game.SpawnPlayer("Commando");
        player.money = 100;
        drone = Hold(Game.BuyDrone(player), DLC1Content.Equipment.MultiShopCard, charges: 2);
        multiShop = new GameObject("MultiShop").AddComponent<MultiShopController>();
        for (int i = 0; i < 3; i++)
        {
            GameObject terminal = new("Terminal");
            multiShop.terminals.Add(terminal.AddComponent<PurchaseInteraction>());
            multiShop.terminals[i].cost = 50;
            terminal.AddComponent<ShopTerminalBehavior>().serverMultiShopController = multiShop;
        }
    }

    private void Buy(CharacterMaster buyer) => multiShop.terminals[0].OnInteractionBegin(buyer.GetBody().GetComponent<Interactor>());

    private void AssertCovered(bool covered, CharacterMaster buyer, CharacterMaster cardDrone)
    {
        // Of 100 gold, a covered purchase leaves 55 and an uncovered one 50, so a covered buy gets
        // 5 of the 50 back.
        Assert.Equal(covered ? 55u : 50u, buyer.money);
        Assert.Equal(covered, multiShop.terminals[1].available && multiShop.terminals[2].available);
        // A covered purchase spends one of the drone's 2 charges.
        Assert.Equal(covered ? 1 : 2, cardDrone.GetBody().equipmentSlot.stock);
    }

    [Fact]
    public void DronesCardCoversItsOwnersPurchase()
    {
        Buy(player);
        AssertCovered(true, player, drone);
    }

    [Fact]
    public void BuyersOwnUsableCardLeavesTheDronesCardAlone()
    {
        // With the player's own card held, the purchase is still covered but the drone keeps both
        // charges.
        Hold(player, DLC1Content.Equipment.MultiShopCard);
        Buy(player);
        Assert.Equal(2, drone.GetBody().equipmentSlot.stock);
        Assert.Equal(55u, player.money);
    }

    [Fact]
    public void DronesCardWithoutStockOrDisabledDoesNothing()
    {
        // Empties the first drone's card so that only the disabled second drone could cover the
        // purchase.
        Hold(drone, DLC1Content.Equipment.MultiShopCard, charges: 0);
        CharacterMaster disabledDrone = Hold(Game.BuyDrone(player), DLC1Content.Equipment.MultiShopCard, charges: 2);
        disabledDrone.inventory.equipmentDisabled = true;
        Buy(player);
        AssertCovered(false, player, disabledDrone);
    }

    [Fact]
    public void AnotherPlayersDroneCardCoversTheBuyerOnlyWhileSharing()
    {
        CharacterMaster buyer = Game.SpawnPlayer("Huntress");
        buyer.money = 100;
        Buy(buyer);
        AssertCovered(true, buyer, drone);

        Set("General", "ExecutiveCardCoversAllPlayers", false);
        // Restores 2 charges so that only the setting differs from the first purchase.
        Hold(drone, DLC1Content.Equipment.MultiShopCard, charges: 2);
        buyer.money = 100;
        Buy(buyer);
        Assert.Equal(50u, buyer.money);
    }

    [Fact]
    public void NothingIsCoveredWhenDisabledOrOnAClient()
    {
        Set("General", "Enabled", false);
        Buy(player);
        AssertCovered(false, player, drone);

        Set("General", "Enabled", true);
        // Makes the code run as a client rather than as the host.
        NetworkServer.active = false;
        player.money = 100;
        Buy(player);
        Assert.Equal(50u, player.money);
        Assert.Equal(2, drone.GetBody().equipmentSlot.stock);
    }
}
