/*
 * For a drone master that a player owns, takes the equipment cooldown scale from the owner's
 * inventory instead of the drone's, then scales it by the configured percentage; all other
 * inventories keep the game's value.
 */
using RoR2;
using UnityEngine;

namespace BetterEquipmentDronePlugin;

/// <summary>
/// Gives a player's drone its owner's equipment cooldown scale, then applies the configured cooldown
/// percentage.
/// </summary>
internal static class DroneCooldown
{
    internal static void Init()
    {
        On.RoR2.Inventory.CalculateEquipmentCooldownScale += Inventory_CalculateEquipmentCooldownScale;
    }

    internal static void Dispose()
    {
        On.RoR2.Inventory.CalculateEquipmentCooldownScale -= Inventory_CalculateEquipmentCooldownScale;
    }

    private static float Inventory_CalculateEquipmentCooldownScale(On.RoR2.Inventory.orig_CalculateEquipmentCooldownScale orig, Inventory self)
    {
        float scale = orig(self);

        if (BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
            return scale;

        CharacterMaster droneMaster = self ? self.GetComponent<CharacterMaster>() : null;
        if (!droneMaster)
            return scale;

        CharacterMaster owner = DroneEquipmentOwnership.GetPlayerOwner(droneMaster);
        if (!owner)
            return scale;

        // A missing setting counts as on. Calling orig on the owner's inventory reuses the game's
        // own scale math, and the call is skipped when both are the same inventory.
        if (BetterEquipmentDrone.matchOwnerCooldown == null || BetterEquipmentDrone.matchOwnerCooldown.Value)
        {
            if (owner.inventory && owner.inventory != self)
                scale = orig(owner.inventory);
        }

        int percent = BetterEquipmentDrone.cooldownPercent?.Value ?? 100;
        // Example: scale 0.5 with percent 50 gives 0.25; a missing setting means 100 and no
        // change.
        if (percent != 100)
            scale *= percent / 100f;

        return scale;
    }
}
