using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace BetterEquipmentDronePlugin;

/// <summary>
/// Resolves drones back to the player that owns them. The owner is remembered on the drone once
/// resolved, so later lookups skip walking the minion ownership chain.
/// </summary>
public class DroneEquipmentOwnership: MonoBehaviour
{
    /// <summary>
    /// Caps the walk up the ownership chain so a cycle longer than one link cannot loop forever.
    /// </summary>
    private const int MaxOwnerChainDepth = 8;

    private CharacterMaster rememberedOwner;
    public CharacterMaster RememberedOwner
    {
        get
        {
            // Unity's overloaded null check treats a destroyed master as null, so a dead owner is
            // reported as no owner rather than a stale object.
            if (!rememberedOwner)
                return null;

            return rememberedOwner;
        }
    }

    public void Remember(CharacterMaster owner)
    {
        CharacterMaster root = ResolveRoot(owner);
        // A chain that resolves to nothing leaves any earlier remembered owner unchanged.
        if (!root)
            return;
        
        rememberedOwner = root;
        Log.Debug($"Drone '{name}' recruited by '{Describe(root)}'.");
    }

    /// <summary>
    /// The player master that owns this in-scope drone, or null when the minion is itself a player or
    /// no player owns it.
    /// </summary>
    public static CharacterMaster GetPlayerOwner(CharacterMaster minionMaster)
    {
        // Player masters are never treated as drones, even when they appear in another master's
        // minion chain.
        if (!minionMaster || minionMaster.playerCharacterMasterController || !IsInScope(minionMaster))
            return null;

        CharacterMaster owner = GetOwnerMaster(minionMaster);
        // The root must be a player; a chain that ends on an AI master or loops back to the drone
        // yields no owner.
        if (!owner || owner == minionMaster || !owner.playerCharacterMasterController)
            return null;

        return owner;
    }

    /// <summary>
    /// The drones in the owner's minion group that resolve back to this owner.
    /// </summary>
    internal static IEnumerable<CharacterMaster> ManagedDronesOf(CharacterMaster owner)
    {
        // Lazily evaluated: the group is looked up when enumeration starts, and members are
        // re-filtered through GetPlayerOwner so out-of-scope or foreign minions are skipped.
        MinionOwnership.MinionGroup group = MinionOwnership.MinionGroup.FindGroup(owner.netId);
        if (group == null)
            yield break;

        foreach (MinionOwnership member in group.members)
        {
            if (!member)
                continue;

            CharacterMaster droneMaster = member.GetComponent<CharacterMaster>();
            if (droneMaster && GetPlayerOwner(droneMaster) == owner)
                yield return droneMaster;
        }
    }

    /// <summary>
    /// With the allDrones setting absent or on, every minion is in scope; otherwise only masters of
    /// the equipment drone index, and only once that index has resolved.
    /// </summary>
    private static bool IsInScope(CharacterMaster master) => BetterEquipmentDrone.allDrones == null || BetterEquipmentDrone.allDrones.Value || (BetterEquipmentDrone.equipmentDroneIndex.isValid && master.masterIndex == BetterEquipmentDrone.equipmentDroneIndex);

    /// <summary>
    /// The master this drone works for: the remembered owner, else the root of its minion ownership
    /// chain, which is then remembered.
    /// </summary>
    public static CharacterMaster GetOwnerMaster(CharacterMaster droneMaster)
    {
        if (!droneMaster)
            return null;

        DroneEquipmentOwnership tracking = droneMaster.GetComponent<DroneEquipmentOwnership>();

        CharacterMaster remembered = tracking ? tracking.RememberedOwner : null;
        if (remembered)
            return remembered;

        // Only a found owner is cached; a failed lookup is retried on the next call.
        CharacterMaster owner = ResolveRoot(droneMaster.minionOwnership ? droneMaster.minionOwnership.ownerMaster : null);
        if (owner && tracking)
            tracking.rememberedOwner = owner;

        return owner;
    }

    private static CharacterMaster ResolveRoot(CharacterMaster master)
    {
        CharacterMaster current = master;

        for (int i = 0; i < MaxOwnerChainDepth && current; i++)
        {
            if (current.playerCharacterMasterController)
                return current;

            CharacterMaster next = current.minionOwnership ? current.minionOwnership.ownerMaster : null;
            // Stops at a missing or self-owned link and returns the last master reached, which may
            // be a non-player.
            if (!next || next == current)
                break;

            current = next;
        }

        // Converts a destroyed master to a real null so callers comparing with == see no owner.
        return current ? current : null;
    }

    /// <summary>A readable name for logs: the player's user name, else the master's object name.</summary>
    internal static string Describe(CharacterMaster master) => master ? master.playerCharacterMasterController?.networkUser?.userName is { Length: > 0 } userName ? userName : master.name : "<none>";
}
