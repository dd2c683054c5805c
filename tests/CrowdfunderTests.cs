/*
 * Checks the drone Crowdfunder toggle and how its firing is paid for. Each test spawns a Commando,
 * buys them a drone and gives the drone's body a GoldGat state machine. The test then presses keys
 * and steps frames, and checks the chat log and gold totals. Press always steps once after the
 * key, so the per-frame handling sees the key on that frame.
 */
using BepInEx.Configuration;
using EntityStates.GoldGat;
using Host;
using RoR2;
using UnityEngine;
using Xunit;

namespace BetterEquipmentDronePlugin.Tests;

public class CrowdfunderTests : HostTest
{
    private readonly CharacterMaster player;
    private readonly CharacterMaster drone;

    public CrowdfunderTests()
    {
        player = Game.SpawnPlayer("Commando");
        drone = Game.BuyDrone(player);
        Crowdfunder(drone);
    }

    /// The Crowdfunder attached to a drone's body, its state machine running.
    private static void Crowdfunder(CharacterMaster holder)
    {
        GameObject crowdfunder = new("GoldGat");
        crowdfunder.AddComponent<NetworkedBodyAttachment>().attachedBody = holder.GetBody();
        // Running BaseGoldGatState on a body attachment is what lets the drone count as holding a
        // Crowdfunder.
        crowdfunder.AddComponent<EntityStateMachine>().SetState(new BaseGoldGatState());
    }

    private static void Press(KeyCode key)
    {
        Game.Press(key);
        Game.Step();
    }

    [Fact]
    public void TheKeyTogglesTheOwnersDronesAndCanBeRebound()
    {
        Press(KeyCode.G);
        Press(KeyCode.G);
        // The first G switches the drone to firing and the second switches it back to holding, and
        // each message carries the owner's body name.
        Assert.Equal(new[] { "<style=cIsUtility>Commando: drone Crowdfunder firing.</style>", "<style=cIsUtility>Commando: drone Crowdfunder holding.</style>" }, Chat.log);

        // After the rebind, G adds no chat line and H adds the third one, which says firing
        // because the drone was holding.
        Set("Crowdfunder", "DroneCrowdfunder", new KeyboardShortcut(KeyCode.H));
        Press(KeyCode.G);
        Press(KeyCode.H);
        Assert.Equal(3, Chat.log.Count);
        Assert.Contains("firing", Chat.log[2]);
    }

    [Fact]
    public void FiringDroneIsPaidByItsOwnerWhileInCombat()
    {
        player.money = 5;
        Game.Step();
        // While the drone is holding, a step costs the owner nothing.
        Assert.Equal(5u, player.money);

        Press(KeyCode.G);
        Game.Step();
        Game.Step();
        // Press's own step plus two more steps take 5 gold down to 3.
        Assert.Equal(3u, player.money);

        // Out of combat the drain pauses.
        drone.GetBody().outOfCombat = true;
        Game.Step();
        Assert.Equal(3u, player.money);

        drone.GetBody().outOfCombat = false;
        for (int i = 0; i < 5; i++)
            Game.Step();
        // Five more steps drain only the 3 gold that is left, so the total stops at 0 rather than
        // wrapping the unsigned value, and the drone's own money stays 0.
        Assert.Equal(0u, player.money);
        Assert.Equal(0u, drone.money);
    }

    [Fact]
    public void ANewRunAndAnotherPlayersToggleLeaveDronesHolding()
    {
        CharacterMaster otherPlayer = Game.SpawnPlayer("Huntress");
        Crowdfunder(Game.BuyDrone(otherPlayer));
        player.money = otherPlayer.money = 10;

        Press(KeyCode.G);
        Game.Step();
        // Only this player's drone fires, so the other player's 10 gold is untouched.
        Assert.Equal(9u, player.money);
        Assert.Equal(10u, otherPlayer.money);

        // After a new run the drone is back to holding, so a further step leaves 9.
        Game.StartRun();
        Game.Step();
        Assert.Equal(9u, player.money);
    }
}
