/*
 * Keeps a configured list of items on each managed drone in step with its player owner's counts,
 * and gives the owner War Horn's buff when a drone uses equipment. BuildItemList turns config
 * names into the mirrored list, and Tick throttles SyncAll to roughly once a second. SyncAll walks
 * each player master and its managed drones. SyncOne then changes each drone's permanent inventory
 * by the gap between the owner's effective count and what a per-drone DroneItemMirror component
 * records as granted, without cutting into items the drone held by itself.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin
{
    /// <summary>
    /// Lets drones carry a configurable subset of the owner's items. Mirrored items are granted
    /// into the drone's real inventory and kept in sync with the owner's counts, so every vanilla
    /// system reads them normally. Server-side; the sync runs only while mirroring is configured.
    /// </summary>
    internal static class ItemMirroring
    {
        private const float SyncIntervalSeconds = 1f;

        private static readonly List<ItemDef> mirrored = new List<ItemDef>();
        /// <summary>
        /// The timer starts at zero, so the first qualifying Tick syncs at once; it counts down
        /// only while mirroring is active.
        /// </summary>
        private static float timeUntilSync;

        internal static void BuildItemList()
        {
            // Clearing first makes a rebuild replace the list. A repeated name is added twice, and
            // its second pass in SyncOne finds a delta of 0.
            mirrored.Clear();
            string names = BetterEquipmentDrone.mirroredItems?.Value;
            if (string.IsNullOrEmpty(names))
            {
                return;
            }
            foreach (string raw in names.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                ItemDef def = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
                if (def == null)
                {
                    Log.Warning($"MirroredItems: unknown item name '{name}'.");
                    continue;
                }
                mirrored.Add(def);
            }
            Log.Info($"Mirroring owner items onto drones ({mirrored.Count}): "
                + string.Join(", ", mirrored.ConvertAll(d => d.name)));
        }

        internal static void Tick(float deltaTime)
        {
            if (!NetworkServer.active || mirrored.Count == 0)
            {
                return;
            }
            if (BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
            {
                return;
            }
            if (BetterEquipmentDrone.mirrorOwnerItems == null || !BetterEquipmentDrone.mirrorOwnerItems.Value)
            {
                return;
            }

            // With a deltaTime of 0.016, the countdown from 1 reaches zero after about 63 frames,
            // then resets to 1 and syncs.
            timeUntilSync -= deltaTime;
            if (timeUntilSync > 0f)
            {
                return;
            }
            timeUntilSync = SyncIntervalSeconds;
            SyncAll();
        }

        private static void SyncAll()
        {
            var instances = PlayerCharacterMasterController.instances;
            for (int i = 0; i < instances.Count; i++)
            {
                // Destroyed controllers, and owners without a master or inventory, are skipped.
                CharacterMaster owner = instances[i] ? instances[i].master : null;
                if (!owner || !owner.inventory)
                {
                    continue;
                }

                foreach (CharacterMaster drone in DroneEquipmentOwnership.ManagedDronesOf(owner))
                {
                    if (drone.inventory)
                    {
                        SyncOne(drone, owner);
                    }
                }
            }
        }

        private static void SyncOne(CharacterMaster droneMaster, CharacterMaster owner)
        {
            // The component is created on the first sync and keeps, for this drone only, the
            // granted counts and the hand-placed floor for each item.
            DroneItemMirror mirror = droneMaster.GetComponent<DroneItemMirror>()
                ?? droneMaster.gameObject.AddComponent<DroneItemMirror>();

            for (int i = 0; i < mirrored.Count; i++)
            {
                ItemDef def = mirrored[i];
                ItemIndex itemIndex = def.itemIndex;

                // The owner's effective count is the target; the mirror's own grants are permanent.
                int target = owner.inventory.GetItemCountEffective(def);
                int granted = mirror.GetGranted(itemIndex);

                // Items the drone already carried beyond the mirror's grants are never removed;
                // the floor is remembered per item index.
                int permanentNow = droneMaster.inventory.GetItemCountPermanent(def);
                // The floor is computed before any give or remove, so this pass's own grants are
                // never mistaken for hand-placed items.
                int floor = mirror.UpdateHandPlacedFloor(itemIndex, permanentNow, granted);

                // Example: the drone holds 2 by itself, the owner has 3 and granted is 0, so the
                // floor is 2 and the delta is 3. Giving 3 leaves permanent 5 and granted 3. When
                // the owner drops to 1, the hand-placed count is 5-3=2, the delta is -2, removable
                // is min(2, 5-2)=2, and the drone ends at 3 with granted 1.
                int delta = target - granted;
                if (delta != 0)
                {
                    if (delta > 0)
                    {
                        droneMaster.inventory.GiveItemPermanent(def, delta);
                    }
                    else
                    {
                        // Removal is capped by the permanent count above the floor, so fewer items
                        // are taken if the drone already lost some another way.
                        int removable = Mathf.Min(-delta, Mathf.Max(0, permanentNow - floor));
                        if (removable > 0)
                        {
                            droneMaster.inventory.RemoveItemPermanent(def, removable);
                        }
                    }
                    // Granted is set to target even when fewer items were removable, so the next
                    // pass compares against the owner's count instead of retrying the shortfall.
                    mirror.SetGranted(itemIndex, target);
                    Log.Debug($"Mirrored {def.name} x{target} onto '{droneMaster.name}' "
                        + $"from '{DroneEquipmentOwnership.Describe(owner)}' (delta={delta}).");
                }
            }
        }

        /// <summary>
        /// Gives the owner War Horn's Energized buff (8s, plus 4s per extra stack) when one of the
        /// owner's drones uses its equipment. Server-side.
        /// </summary>
        internal static void OnDroneEquipmentUsed(CharacterMaster owner)
        {
            if (BetterEquipmentDrone.warHornBuffsOwner == null || !BetterEquipmentDrone.warHornBuffsOwner.Value)
            {
                return;
            }
            if (!owner || !owner.inventory)
            {
                return;
            }
            // Example: 3 War Horn stacks give 8 + 4 × 2 = 16 seconds of Energized.
            int count = owner.inventory.GetItemCountEffective(RoR2Content.Items.EnergizedOnEquipmentUse);
            if (count <= 0)
            {
                return;
            }
            CharacterBody body = owner.GetBody();
            if (!body)
            {
                return;
            }
            body.AddTimedBuff(RoR2Content.Buffs.Energized, 8f + (4f * (count - 1)));
            Log.Debug($"War Horn: gave Energized x{count} to '{DroneEquipmentOwnership.Describe(owner)}'.");
        }

        private class DroneItemMirror : MonoBehaviour
        {
            /// <summary>
            /// Granted holds the count this component believes it added for each item; baseline
            /// holds the highest hand-placed count seen.
            /// </summary>
            private readonly Dictionary<ItemIndex, int> granted = new Dictionary<ItemIndex, int>();
            private readonly Dictionary<ItemIndex, int> baseline = new Dictionary<ItemIndex, int>();

            public int GetGranted(ItemIndex itemIndex)
            {
                int count;
                return granted.TryGetValue(itemIndex, out count) ? count : 0;
            }

            public void SetGranted(ItemIndex itemIndex, int count)
            {
                granted[itemIndex] = count;
            }

            /// <summary>
            /// Tracks the highest count of this item the drone held beyond the mirror's grants:
            /// the floor the sync never removes below.
            /// </summary>
            public int UpdateHandPlacedFloor(ItemIndex itemIndex, int currentPermanent, int alreadyGranted)
            {
                // The count is clamped at zero because the permanent count can fall below granted
                // when items are removed elsewhere.
                int handPlacedNow = Mathf.Max(0, currentPermanent - alreadyGranted);
                int floor;
                // The first sighting sets the floor, and after that it only rises, so it stays
                // high even if hand-placed items are later removed.
                if (!baseline.TryGetValue(itemIndex, out floor) || handPlacedNow > floor)
                {
                    floor = handPlacedNow;
                    baseline[itemIndex] = floor;
                }
                return floor;
            }
        }
    }
}
