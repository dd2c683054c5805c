/*
 * Server-side hooks that tie a drone to the player who summoned it and run the drone's equipment
 * through that player's equipment slot. A summon records the activator's master as owner on the
 * spawned master. Each later equipment action on a slot whose body has a recorded player owner
 * first passes the manual-trigger gate. ShouldRedirect then chooses between a plain drone use and
 * a run on the owner's slot under a DroneTargeting redirect. The static blocked and dualApply sets
 * steer that choice and stay empty until BuildEquipmentSets fills them.
 */
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin
{
    // Core feature: drones with a player owner execute their equipment on the owner's equipment
    // slot (shared charges and cooldown, and the owner picks up the buffs and item synergies)
    // while still aiming at whatever the drone's own AI has targeted.
    internal static class EquipmentRedirector
    {
        // Equipment kept on the normal vanilla self-target path (see BuildEquipmentSets).
        private static readonly HashSet<EquipmentDef> blocked = new HashSet<EquipmentDef>();

        // Equipment that is applied to the owner and then also applied to the drone.
        private static readonly HashSet<EquipmentDef> dualApply = new HashSet<EquipmentDef>();

        // True while we are re-executing an equipment action on an owner's slot, so
        // the re-entrant call is treated as a normal use.
        private static bool redirecting;

        /// <summary>
        /// Subscribes both hooks; Dispose removes exactly these two, so the pair must be kept in
        /// step when a hook is added.
        /// </summary>
        internal static void Init()
        {
            On.RoR2.SummonMasterBehavior.OpenSummonReturnMaster += SummonMasterBehavior_OpenSummonReturnMaster;
            On.RoR2.EquipmentSlot.PerformEquipmentAction += EquipmentSlot_PerformEquipmentAction;
        }

        internal static void Dispose()
        {
            On.RoR2.SummonMasterBehavior.OpenSummonReturnMaster -= SummonMasterBehavior_OpenSummonReturnMaster;
            On.RoR2.EquipmentSlot.PerformEquipmentAction -= EquipmentSlot_PerformEquipmentAction;
        }

        private static CharacterMaster SummonMasterBehavior_OpenSummonReturnMaster(On.RoR2.SummonMasterBehavior.orig_OpenSummonReturnMaster orig, SummonMasterBehavior self, Interactor activator)
        {
            // The original runs first so the drone master exists. Ownership is recorded only on
            // the server, and only when both the spawned master and the activator are present.
            CharacterMaster masterOut = orig.Invoke(self, activator);
            if (!NetworkServer.active || !masterOut || !activator)
            {
                return masterOut;
            }

            // An interactor without a CharacterBody yields a null owner, and nothing is recorded.
            CharacterMaster owner = activator.GetComponent<CharacterBody>()?.master;
            if (owner)
            {
                // An existing ownership component is reused, so a repeat summon onto the same
                // master updates it instead of adding a second one.
                DroneEquipmentOwnership ownership = masterOut.GetComponent<DroneEquipmentOwnership>()
                    ?? masterOut.gameObject.AddComponent<DroneEquipmentOwnership>();
                ownership.Remember(owner);
            }
            return masterOut;
        }

        private static bool EquipmentSlot_PerformEquipmentAction(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef)
        {
            // This is null unless the server is active, the mod is enabled, no redirect is running
            // and the slot's body master has a player owner; a null owner sends the call straight
            // to the original.
            CharacterMaster owner = GetManagedOwner(self, equipmentDef);
            // Gated equipment on a managed drone is refused unless the owner's key press falls
            // inside ManualTrigger's request window. Returning false reports that nothing was
            // used.
            if (owner
                && ManualTrigger.IsGated(equipmentDef)
                && !ManualTrigger.WasRequestedBy(owner))
            {
                // Fires when the owner presses their own equipment key (see ManualTrigger).
                return false;
            }

            bool performed = owner ? PerformForDrone(orig, self, equipmentDef, owner) : orig.Invoke(self, equipmentDef);
            if (owner && performed)
            {
                // The War Horn bonus goes to the owner only after a successful managed use, never
                // for unowned drones or refused calls.
                ItemMirroring.OnDroneEquipmentUsed(owner);
            }
            return performed;
        }

        /// <summary>
        /// Runs the equipment action on the owner's real equipment slot while the drone's
        /// targeting is redirected; dual-apply equipment is also run on the drone's own slot.
        /// </summary>
        private static bool PerformForDrone(On.RoR2.EquipmentSlot.orig_PerformEquipmentAction orig, EquipmentSlot self, EquipmentDef equipmentDef, CharacterMaster ownerMaster)
        {
            // When redirection is declined (option off, blocklisted, or the owner is dead or
            // slotless), the drone uses the equipment itself.
            if (!ShouldRedirect(self, equipmentDef, ownerMaster, out EquipmentSlot ownerSlot))
            {
                return orig.Invoke(self, equipmentDef);
            }

            try
            {
                redirecting = true;
                // The targeting redirect opens before any invoke, so the run on the owner's slot
                // aims at what the drone targeted.
                DroneTargeting.BeginRedirect(self, ownerSlot, equipmentDef);

                // Tricorn takes its own path through TricornSupport and returns before the
                // dual-apply check, so it is never applied to the drone as well.
                if (equipmentDef == DLC1Content.Equipment.BossHunter)
                {
                    bool performedOwner = TricornSupport.Perform(orig, self, ownerSlot, equipmentDef);
                    Log.Debug($"Redirected '{equipmentDef.name}' from drone '{self.characterBody?.name}' "
                        + $"to '{DroneEquipmentOwnership.Describe(ownerMaster)}' (performed={performedOwner}).");
                    return performedOwner;
                }

                // The owner's slot is passed as the instance, so the effect lands on the owner;
                // the drone's slot is touched again only for dual-apply.
                bool performed = orig.Invoke(ownerSlot, equipmentDef);
                if (dualApply.Contains(equipmentDef))
                {
                    // The |= operator does not short-circuit, so the drone copy runs even when the
                    // owner run returned false. The result is true if either run succeeded.
                    performed |= orig.Invoke(self, equipmentDef);
                }

                Log.Debug($"Redirected '{equipmentDef.name}' from drone '{self.characterBody?.name}' "
                    + $"to '{DroneEquipmentOwnership.Describe(ownerSlot.characterBody?.master)}' "
                    + $"(dual={dualApply.Contains(equipmentDef)}, performed={performed}).");
                return performed;
            }
            finally
            {
                // The finally block resets both even if an action throws; a flag left true would
                // make GetManagedOwner reject every later call.
                DroneTargeting.EndRedirect();
                redirecting = false;
            }
        }

        private static CharacterMaster GetManagedOwner(EquipmentSlot slot, EquipmentDef equipmentDef)
        {
            // Returning null keeps every out-of-scope call on the plain path: client-side calls,
            // nested calls during a redirect, a null def, or a destroyed slot.
            if (redirecting || !NetworkServer.active || equipmentDef == null || !slot)
            {
                return null;
            }
            // A missing config entry counts as disabled.
            if (BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
            {
                return null;
            }
            CharacterBody body = slot.characterBody;
            if (!body)
            {
                return null;
            }
            return DroneEquipmentOwnership.GetPlayerOwner(body.master);
        }

        private static bool ShouldRedirect(EquipmentSlot slot, EquipmentDef equipmentDef, CharacterMaster ownerMaster, out EquipmentSlot ownerSlot)
        {
            ownerSlot = null;

            CharacterBody droneBody = slot.characterBody;
            if (!droneBody)
            {
                return false;
            }

            // A null option counts as enabled for both Tricorn and Meteorite, so only an explicit
            // false keeps them on the drone.
            if (equipmentDef == DLC1Content.Equipment.BossHunter
                && BetterEquipmentDrone.tricornAimsWithOwner != null
                && !BetterEquipmentDrone.tricornAimsWithOwner.Value)
            {
                // Option off: Tricorn stays on the drone like vanilla.
                return false;
            }

            // Option off: Meteorite stays on the drone like vanilla.
            if (equipmentDef == RoR2Content.Equipment.Meteor
                && BetterEquipmentDrone.meteoriteFromOwner != null
                && !BetterEquipmentDrone.meteoriteFromOwner.Value)
            {
                return false;
            }

            // The blocklist is checked after the options, so listed equipment stays on the drone
            // whatever the settings say.
            if (blocked.Contains(equipmentDef))
            {
                Log.Debug($"Not redirecting '{equipmentDef.name}' from '{droneBody.name}': on the blocklist.");
                return false;
            }

            CharacterBody ownerBody = ownerMaster.GetBody();
            // The owner must be a different, living body; the equality check covers a drone
            // recorded as its own owner.
            if (!ownerBody || ownerBody == droneBody || !ownerBody.healthComponent || !ownerBody.healthComponent.alive)
            {
                Log.Debug($"Not redirecting '{equipmentDef.name}' from '{droneBody.name}': owner has no live body.");
                return false;
            }

            ownerSlot = ownerBody.equipmentSlot;
            // An owner slot equal to the drone's slot would turn the redirect into a plain drone
            // use, so it is treated as having no slot.
            if (!ownerSlot || ownerSlot == slot)
            {
                Log.Debug($"Not redirecting '{equipmentDef.name}' from '{droneBody.name}': owner has no equipment slot.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sorts equipment into the default (vanilla) path, the redirected-and-dual-applied path, and
        /// leaves everything else redirected-but-not-dual-applied.
        /// </summary>
        internal static void BuildEquipmentSets()
        {
            // Both sets are cleared first, so a rebuild after a config change replaces entries
            // instead of accumulating them.
            blocked.Clear();
            dualApply.Clear();

            // Add skips null defs, so an entry that resolves to null simply drops out of the
            // blocklist.
            Add(blocked, DLC3Content.Equipment.DroneShockDamage);
            Add(blocked, RoR2Content.Equipment.CommandMissile);
            Add(blocked, RoR2Content.Equipment.PassiveHealing);
            Add(blocked, DLC2Content.Equipment.HealAndRevive);
            Add(blocked, RoR2Content.Equipment.BurnNearby);
            Add(blocked, RoR2Content.Equipment.Tonic);
            Add(blocked, RoR2Content.Equipment.FireBallDash);
            Add(blocked, RoR2Content.Equipment.Blackhole);
            Add(blocked, RoR2Content.Equipment.TeamWarCry);
            Add(blocked, DLC1Content.Equipment.LunarPortalOnUse);
            Add(blocked, RoR2Content.Equipment.Scanner);
            Add(blocked, RoR2Content.Equipment.DroneBackup);
            Add(blocked, RoR2Content.Equipment.QuestVolatileBattery);

            // A missing option counts as on, so the three defaults apply unless they are
            // explicitly disabled.
            if (BetterEquipmentDrone.useDefaultDualApply == null || BetterEquipmentDrone.useDefaultDualApply.Value)
            {
                Add(dualApply, RoR2Content.Equipment.Cleanse);
                Add(dualApply, RoR2Content.Equipment.Fruit);
                Add(dualApply, RoR2Content.Equipment.GainArmor);
            }

            AddNames(dualApply, BetterEquipmentDrone.extraDualApplyEquipment?.Value, "ExtraDualApplyEquipment");
            // Blocked wins over dual-apply. For example, Tonic named in ExtraDualApplyEquipment is
            // removed here, since blocked equipment never reaches the dual-apply check anyway.
            dualApply.ExceptWith(blocked);

            Log.Info($"Kept at vanilla behaviour ({blocked.Count}): {string.Join(", ", blocked.Select(def => def.name))}");
            Log.Info($"Applied to drone as well as owner ({dualApply.Count}): {string.Join(", ", dualApply.Select(def => def.name))}");
        }

        private static void Add(HashSet<EquipmentDef> set, EquipmentDef def)
        {
            if (def != null)
            {
                set.Add(def);
            }
        }

        private static void AddNames(HashSet<EquipmentDef> set, string commaSeparated, string settingName)
        {
            if (string.IsNullOrEmpty(commaSeparated))
            {
                return;
            }
            foreach (string raw in commaSeparated.Split(','))
            {
                string name = raw.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // Splitting "Fruit, ,Cleanse" gives three pieces; the blank one is dropped by the
                // length check. A name the catalog does not turn into a def is warned about and
                // skipped without abandoning the rest of the list.
                EquipmentDef def = EquipmentCatalog.GetEquipmentDef(EquipmentCatalog.FindEquipmentIndex(name));
                if (def == null)
                {
                    Log.Warning($"{settingName}: unknown equipment name '{name}'.");
                    continue;
                }
                Add(set, def);
            }
        }
    }
}
