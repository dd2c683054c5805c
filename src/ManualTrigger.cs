using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin
{
    /// <summary>
    /// Holds back gated equipment (Recycler, and Tricorn while it aims with the owner) on
    /// managed drones until the owner presses their own equipment key; that press then fires
    /// the gated equipment of the owner's drones.
    /// </summary>
    internal static class ManualTrigger
    {
        // How long an owner's key press counts as a request for the drones' gated equipment.
        private const float RequestWindowSeconds = 0.2f;

        private static readonly Dictionary<CharacterMaster, float> requestTimes =
            new Dictionary<CharacterMaster, float>();

        internal static void Init()
        {
            On.RoR2.EquipmentSlot.ExecuteIfReady += EquipmentSlot_ExecuteIfReady;
        }

        internal static void Dispose()
        {
            On.RoR2.EquipmentSlot.ExecuteIfReady -= EquipmentSlot_ExecuteIfReady;
            requestTimes.Clear();
        }

        private static bool EquipmentSlot_ExecuteIfReady(On.RoR2.EquipmentSlot.orig_ExecuteIfReady orig, EquipmentSlot self)
        {
            CharacterBody body = self ? self.characterBody : null;
            CharacterMaster owner = body ? body.master : null;
            bool fromPlayer = owner && owner.playerCharacterMasterController;
            if (fromPlayer)
            {
                // Recorded before orig so a drone use reached during this call already sees the
                // request as current.
                requestTimes[owner] = Time.time;
            }
            bool fired = orig.Invoke(self);
            if (fromPlayer)
            {
                // Runs even when the owner's own equipment did not fire, so the key press alone
                // releases the drones' gated equipment.
                FireOwnersAimedDroneEquipment(owner);
            }
            return fired;
        }

        private static void FireOwnersAimedDroneEquipment(CharacterMaster owner)
        {
            if (!NetworkServer.active || BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
            {
                return;
            }
            foreach (CharacterMaster drone in DroneEquipmentOwnership.ManagedDronesOf(owner))
            {
                CharacterBody body = drone.GetBody();
                EquipmentSlot droneSlot = body ? body.equipmentSlot : null;
                if (droneSlot && IsGated(EquipmentCatalog.GetEquipmentDef(droneSlot.equipmentIndex)))
                {
                    // The drone use hits the PerformEquipmentAction hook, which passes because
                    // requestTimes was just set for this owner.
                    droneSlot.ExecuteIfReady();
                }
            }
        }

        internal static bool IsGated(EquipmentDef equipmentDef)
        {
            // With the manual option off nothing is gated, so Recycler and Tricorn fire whenever
            // the drone AI uses them.
            if (BetterEquipmentDrone.manualAimedEquipment == null || !BetterEquipmentDrone.manualAimedEquipment.Value)
            {
                return false;
            }
            if (equipmentDef == RoR2Content.Equipment.Recycle)
            {
                return true;
            }
            // Tricorn is gated only while it aims with the owner.
            return equipmentDef == DLC1Content.Equipment.BossHunter
                && (BetterEquipmentDrone.tricornAimsWithOwner == null || BetterEquipmentDrone.tricornAimsWithOwner.Value);
        }

        internal static bool WasRequestedBy(CharacterMaster owner)
        {
            float requestedAt;
            // Inclusive window: a press 0.2s earlier still counts; owners never seen give false.
            return owner && requestTimes.TryGetValue(owner, out requestedAt)
                && Time.time - requestedAt <= RequestWindowSeconds;
        }
    }
}
