/*
 * Runs a drone's Trophy Hunter's Tricorn through the owner's equipment slot without leaving a
 * change in the owner's loadout. Perform snapshots every slot and set of the owner's inventory,
 * then sets the shared suppressNotificationsFor field so the notification hook swallows the
 * owner's transform toast. It calls the original action on the owner's slot, clears the field, and
 * writes back any slot that changed. Only when the action reports success does the drone's own
 * equipment become the consumed Tricorn. Init must have registered the hook for the toast
 * suppression to work.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace BetterEquipmentDronePlugin
{
    /// <summary>
    /// Fires a drone's Trophy Hunter's Tricorn from its owner's equipment slot.
    /// </summary>
    internal static class TricornSupport
    {
        /// <summary>
        /// One slot and set position with its full EquipmentState, used to put the owner's
        /// inventory back after firing.
        /// </summary>
        private struct EquipmentSnapshot
        {
            public uint slot;
            public uint set;
            public EquipmentState state;
        }

        /// <summary>
        /// This is non-null only while Perform's orig call runs. The hook compares against it, so
        /// notifications for every other master go through.
        /// </summary>
        private static CharacterMaster suppressNotificationsFor;

        internal static void Init()
        {
            On.RoR2.CharacterMasterNotificationQueue.SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType +=
                CharacterMasterNotificationQueue_SendTransformNotification;
        }

        internal static void Dispose()
        {
            On.RoR2.CharacterMasterNotificationQueue.SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType -=
                CharacterMasterNotificationQueue_SendTransformNotification;
        }

        /// <summary>
        /// Holds back only the toast, for the character whose master is
        /// suppressNotificationsFor and nobody else's.
        /// </summary>
        private static void CharacterMasterNotificationQueue_SendTransformNotification(
            On.RoR2.CharacterMasterNotificationQueue.orig_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType orig,
            CharacterMaster characterMaster,
            EquipmentIndex oldIndex,
            EquipmentIndex newIndex,
            CharacterMasterNotificationQueue.TransformationType transformationType)
        {
            // The Unity truthiness check comes first, so a null or destroyed field never matches
            // and notifications behave normally outside Perform.
            if (suppressNotificationsFor && characterMaster == suppressNotificationsFor)
            {
                return;
            }

            orig(characterMaster, oldIndex, newIndex, transformationType);
        }

        /// <summary>
        /// Runs Trophy Hunter's Tricorn on the owner, puts the owner's equipment back
        /// afterwards and, when it fired, leaves the drone holding the consumed Tricorn.
        /// </summary>
        internal static bool Perform(
            On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig,
            EquipmentSlot droneSlot,
            EquipmentSlot ownerSlot,
            EquipmentDef equipmentDef)
        {
            CharacterBody ownerBody = ownerSlot.characterBody;
            Inventory ownerInventory = ownerBody ? ownerBody.inventory : null;
            List<EquipmentSnapshot> ownerSnapshot = Snapshot(ownerInventory);
            CharacterMaster ownerMaster = ownerBody ? ownerBody.master : null;

            bool performed;

            // The field is set just before the call and cleared in finally, so an exception from
            // the action cannot leave the owner's notifications suppressed.
            suppressNotificationsFor = ownerMaster;
            try
            {
                performed = orig(ownerSlot, equipmentDef);
            }
            finally
            {
                suppressNotificationsFor = null;
            }

            // Restore runs whether or not the action succeeded, undoing any equipment swap in the
            // owner's inventory.
            Restore(ownerInventory, ownerSnapshot);

            if (!performed)
            {
                return false;
            }

            Inventory droneInventory = droneSlot.characterBody ? droneSlot.characterBody.inventory : null;
            if (droneInventory)
            {
                // The drone pays the cost: its equipment becomes BossHunterConsumed, while the
                // owner's inventory has already been returned to its snapshot.
                droneInventory.SetEquipmentIndex(DLC1Content.Equipment.BossHunterConsumed.equipmentIndex, true);
            }

            Log.Debug($"Tricorn fired from '{DroneEquipmentOwnership.Describe(ownerMaster)}'; drone '{droneSlot.characterBody?.name}' spent its own charge.");
            return true;
        }

        /// <summary>
        /// Every slot and set of an inventory, with what is in it.
        /// </summary>
        private static List<EquipmentSnapshot> Snapshot(Inventory inventory)
        {
            List<EquipmentSnapshot> result = new List<EquipmentSnapshot>();
            if (!inventory)
            {
                return result;
            }

            int slotCount = inventory.GetEquipmentSlotCount();
            // An inventory without a slot yet still records its first one as empty, because firing
            // can create it with the consumed Tricorn in it.
            if (slotCount == 0)
            {
                result.Add(new EquipmentSnapshot { slot = 0, set = 0, state = EquipmentState.empty });
            }
            // Slots and sets are walked in order. For example, 2 slots with 1 and 3 sets give 4
            // entries.
            for (uint slot = 0; slot < slotCount; slot++)
            {
                int setCount = inventory.GetEquipmentSetCount(slot);
                for (uint set = 0; set < setCount; set++)
                {
                    result.Add(new EquipmentSnapshot { slot = slot, set = set, state = inventory.GetEquipment(slot, set) });
                }
            }

            return result;
        }

        /// <summary>
        /// Writes back only entries whose equipment index changed, so a slot that keeps the same
        /// index but has different charges is left as it is. For example, an owner with no slots
        /// gets slot 0, set 0 set back to empty after firing filled it.
        /// </summary>
        private static void Restore(Inventory inventory, List<EquipmentSnapshot> snapshot)
        {
            if (!inventory)
            {
                return;
            }

            foreach (EquipmentSnapshot entry in snapshot)
            {
                if (inventory.GetEquipment(entry.slot, entry.set).equipmentIndex != entry.state.equipmentIndex)
                {
                    inventory.SetEquipment(entry.state, entry.slot, entry.set);
                }
            }
        }
    }
}
