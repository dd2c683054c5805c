using EntityStates.GoldGat;
using RoR2;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin;

/// <summary>
/// Console switch so a drone player can toggle whether their drones fire The Crowdfunder from their
/// own gold. OFF (the default) keeps the drone holding its fire; ON lets it fire.
/// </summary>
internal static class CrowdfunderSupport
{
    private const string BodyMasterFieldName = "bodyMaster";

    private const string ToggleCommandName = "bed_toggle_crowdfunder";

    private static readonly HashSet<CharacterMaster> ownersFiring = new();
    private static FieldInfo bodyMasterField;

    /// <summary>Client-facing entry point for the drone keybind. Submits through the console ("bed_toggle_crowdfunder") so the handler receives the sender's own NetworkUser.</summary>
    internal static void SubmitToggleForLocalPlayer()
    {
        var user = LocalUserManager.GetFirstLocalUser()?.currentNetworkUser;
        if (user && RoR2.Console.instance) RoR2.Console.instance.SubmitCmd(user, ToggleCommandName, false);
    }

    /// <summary>Flips the executing player's Crowdfunder rule and says so to everyone.</summary>
    [ConCommand(commandName = ToggleCommandName, flags = ConVarFlags.ExecuteOnServer, helpText = "Toggle whether your drones fire The Crowdfunder from your gold.")]
    public static void CCToggleCrowdfunder(ConCommandArgs args)
    {
        // A sender with no master, such as a player not yet spawned into the run, is ignored and
        // nothing is broadcast.
        CharacterMaster master = args.sender ? args.sender.master : null;
        if (!master) return;

        // Remove reports whether the owner was already firing, so one set lookup both reads and
        // flips the state: present means it was on and becomes off, absent means it becomes on.
        bool firing = !ownersFiring.Remove(master);
        if (firing) ownersFiring.Add(master);
        Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<style=cIsUtility>{0}: drone Crowdfunder {1}.</style>", paramTokens = new[] { args.sender.userName, firing ? "firing" : "holding" } });
    }

    internal static void Init()
    {
        // Resolve and validate the field first, so a renamed field leaves the mod neutral rather
        // than half-attached.
        bodyMasterField = typeof(BaseGoldGatState).GetField(BodyMasterFieldName, BindingFlags.NonPublic | BindingFlags.Instance);
        if (bodyMasterField == null || bodyMasterField.FieldType != typeof(CharacterMaster))
        {
            Log.Warning("BaseGoldGatState.bodyMaster not found or changed type. The Crowdfunder will keep vanilla behaviour on drones.");
            bodyMasterField = null;
            return;
        }

        On.EntityStates.GoldGat.BaseGoldGatState.OnEnter += BaseGoldGatState_OnEnter;

        On.EntityStates.GoldGat.BaseGoldGatState.FixedUpdate += BaseGoldGatState_FixedUpdate;

        Run.onRunStartGlobal += Run_onRunStartGlobal;
    }

    // Permissions are per-run: the console command toggles must not leak into the next run.
    private static void Run_onRunStartGlobal(Run run) => ownersFiring.Clear();

    internal static void Dispose()
    {
        // A null field means Init bailed before subscribing, so there is nothing to unhook.
        if (bodyMasterField == null) return;

        On.EntityStates.GoldGat.BaseGoldGatState.OnEnter -= BaseGoldGatState_OnEnter;
        On.EntityStates.GoldGat.BaseGoldGatState.FixedUpdate -= BaseGoldGatState_FixedUpdate;
        Run.onRunStartGlobal -= Run_onRunStartGlobal;
        ownersFiring.Clear();
    }

    private static void BaseGoldGatState_OnEnter(On.EntityStates.GoldGat.BaseGoldGatState.orig_OnEnter orig, BaseGoldGatState self)
    {
        // The original OnEnter runs first so its own assignment of bodyMaster is overwritten
        // afterwards, not the other way round.
        orig(self);

        CharacterMaster owner = GetDroneOwner(self, out _);
        if (owner)
        {
            // The drone's owner pays for the shots.
            bodyMasterField.SetValue(self, owner);
        }
    }

    private static void BaseGoldGatState_FixedUpdate(On.EntityStates.GoldGat.BaseGoldGatState.orig_FixedUpdate orig, BaseGoldGatState self)
    {
        orig(self);

        CharacterMaster owner = GetDroneOwner(self, out CharacterBody droneBody);
        if (!owner) return;

        // Re-evaluated every tick after the original update, so this overrides whatever shouldFire
        // the state set itself; fire only with the owner's consent, while the drone is in combat
        // and the owner has gold left.
        bool wantFire = ownersFiring.Contains(owner) && !droneBody.outOfCombat && owner.money != 0;
        // Writing and logging only on a change keeps the debug log to one line per transition
        // instead of one per physics tick.
        if (self.shouldFire != wantFire)
        {
            self.shouldFire = wantFire;
            Log.Debug($"Crowdfunder on '{droneBody.name}': shouldFire={wantFire} " +
                      $"(owner '{DroneEquipmentOwnership.Describe(owner)}' money={owner.money}).");
        }
    }

    /// <summary>Server-side gate shared by both hooks: only a drone whose networked attachment points at a
    /// body owned by a player, with the mod switched on.</summary>
    private static CharacterMaster GetDroneOwner(BaseGoldGatState self, out CharacterBody droneBody)
    {
        droneBody = null;
        // Both hooks run on every client too; only the server redirects payment and firing, and a
        // null config entry is treated as switched off.
        if (bodyMasterField == null || !NetworkServer.active || BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value) return null;

        NetworkedBodyAttachment attachment = self.outer ? self.outer.GetComponent<NetworkedBodyAttachment>() : null;
        CharacterBody body = attachment ? attachment.attachedBody : null;
        if (!body) return null;

        CharacterMaster owner = DroneEquipmentOwnership.GetPlayerOwner(body.master);
        if (!owner) return null;

        droneBody = body;
        return owner;
    }
}
