/*
 * Replaces equipment targeting for drones owned by players. A hook on EquipmentSlot.UpdateTargets
 * lets the game pick a target first, then overwrites it for a drone's slot: Recycler pickups and
 * Tricorn bosses are searched along the owner's aim, and the Woodsprite goes to the most injured
 * teammate. An indicator for the Recycler and Tricorn target is shown on the owner's body. Targets
 * are written by reflection into the slot's private currentTarget field, so Init must resolve that
 * field, the nested target type's two constructors and the pickup search method before it attaches
 * the hook. While a BeginRedirect and EndRedirect pair is active, the owner's own slot is
 * retargeted with the drone's search.
 */
using RoR2;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin;

/// <summary>
/// Lets a player's drone aim its Recycler, Tricorn and Woodsprite the way its owner would, instead of
/// scanning for targets on its own, and shows the owner an indicator for the drone's target.
/// </summary>
internal static class DroneTargeting
{
    /// <summary>
    /// Names of private EquipmentSlot members that Init looks up by reflection.
    /// </summary>
    private const string CurrentTargetFieldName = "currentTarget";
    private const string TargetInfoTypeName = "UserTargetInfo";
    private const string FindPickupControllerName = "FindPickupController";

    /// <summary>
    /// Angles are in degrees. Pickups must lie within 10 degrees of the aim ray and 30 units of it,
    /// while bosses need only be within 10 degrees, at any distance.
    /// </summary>
    private const float PickupMaxAngle = 10f;
    private const float PickupMaxDistance = 30f;
    private const float BossMaxAngle = 10f;

    // UserTargetInfo is the nested type EquipmentSlot.currentTarget holds, built from either a HurtBox
    // or a GenericPickupController.
    private static FieldInfo currentTargetField;
    private static ConstructorInfo hurtBoxTargetConstructor;
    private static ConstructorInfo pickupTargetConstructor;
    /// <summary>
    /// A private instance method taking a ray, two floats and two bools. FindPickup passes the
    /// angle, the distance and true for both bools.
    /// </summary>
    private static MethodInfo findPickupController;

    /// <summary>
    /// One search object is shared by every boss lookup, and SearchRewardingBosses sets each filter
    /// the lookups rely on before every refresh.
    /// </summary>
    private static readonly BullseyeSearch bossSearch = new();

    // Redirect routing, set between BeginRedirect and EndRedirect.
    private static EquipmentSlot redirectDroneSlot;
    /// <summary>
    /// While set, the UpdateTargets hook handles this slot before the drone path and runs the
    /// search on the drone slot.
    /// </summary>
    private static EquipmentSlot redirectOwnerSlot;

    /// <summary>
    /// Init clears currentTargetField whenever any lookup fails, so this one check covers all the
    /// reflected members.
    /// </summary>
    private static bool Ready => currentTargetField != null;

    /// <summary>
    /// Starts routing the owner slot's targeting through the drone: while active, the owner slot's
    /// Recycler or Tricorn target is searched from the owner's aim on the drone's behalf.
    /// </summary>
    internal static void BeginRedirect(EquipmentSlot droneSlot, EquipmentSlot ownerSlot, EquipmentDef equipmentDef)
    {
        // Routing is stored before the early return, so EndRedirect is still needed even when
        // nothing is substituted.
        redirectDroneSlot = droneSlot;
        redirectOwnerSlot = ownerSlot;

        if (!Ready || !ownerSlot || equipmentDef == null)
            return;

        // Only the Recycler and the Tricorn are retargeted here; any other equipment leaves the
        // owner slot's target as it is.
        if (equipmentDef == RoR2Content.Equipment.Recycle || equipmentDef == DLC1Content.Equipment.BossHunter)
            SubstituteRedirectedTarget(ownerSlot, droneSlot, equipmentDef.equipmentIndex);
    }

    internal static void EndRedirect()
    {
        redirectDroneSlot = null;
        redirectOwnerSlot = null;
    }

    internal static void Init()
    {
        Type equipmentSlotType = typeof(EquipmentSlot);

        currentTargetField = equipmentSlotType.GetField(CurrentTargetFieldName, BindingFlags.NonPublic | BindingFlags.Instance);

        // If the nested type is missing, both constructor lookups yield null through the
        // null-conditional calls, and the check below fails.
        Type userTargetInfoType = equipmentSlotType.GetNestedType(TargetInfoTypeName, BindingFlags.Public | BindingFlags.NonPublic);
        hurtBoxTargetConstructor = userTargetInfoType?.GetConstructor(new[] { typeof(HurtBox) });
        pickupTargetConstructor = userTargetInfoType?.GetConstructor(new[] { typeof(GenericPickupController) });

        // The exact parameter list selects one overload; a different signature returns null.
        findPickupController = equipmentSlotType.GetMethod(FindPickupControllerName, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Ray), typeof(float), typeof(float), typeof(bool), typeof(bool) }, null);

        if (currentTargetField == null || hurtBoxTargetConstructor == null || pickupTargetConstructor == null || findPickupController == null)
        {
            Log.Warning("EquipmentSlot targeting internals not found; drones will keep vanilla targeting. Looked for currentTarget, UserTargetInfo constructors and FindPickupController.");
            // Only the field is cleared because Ready tests it alone. The hook is never attached,
            // so Dispose then does nothing.
            currentTargetField = null;
            return;
        }

        On.RoR2.EquipmentSlot.UpdateTargets += EquipmentSlot_UpdateTargets;
    }

    internal static void Dispose()
    {
        if (!Ready) return;

        On.RoR2.EquipmentSlot.UpdateTargets -= EquipmentSlot_UpdateTargets;
    }

    /// Sets the owner slot's target to what the drone finds along the owner's aim.
    private static void SubstituteRedirectedTarget(EquipmentSlot ownerSlot, EquipmentSlot droneSlot, EquipmentIndex targetingEquipmentIndex)
    {
        CharacterBody ownerBody = ownerSlot.characterBody;
        CharacterBody droneBody = droneSlot ? droneSlot.characterBody : null;
        // The owner's aim needs an input bank, and the drone body supplies the team and is
        // filtered out of the boss search.
        if (!ownerBody || !ownerBody.inputBank || !droneBody)
            return;

        Ray aimRay = AimRayOf(ownerBody);

        if (targetingEquipmentIndex == RoR2Content.Equipment.Recycle.equipmentIndex)
        {
            // The search runs on the drone's slot with the owner's aim ray, but the result is
            // written to the owner's slot.
            GenericPickupController pickup = FindPickup(droneSlot, aimRay);
            SetTarget(ownerSlot, pickup);
            Log.Debug($"Recycler target for '{ownerBody.name}': {(pickup ? pickup.name : "none")}.");
        }
        else if (targetingEquipmentIndex == DLC1Content.Equipment.BossHunter.equipmentIndex)
        {
            HurtBox hurtBox = AliveOrNull(FindRewardingBoss(droneBody, ownerBody, aimRay));
            SetTarget(ownerSlot, hurtBox);
            Log.Debug($"Tricorn target for '{ownerBody.name}': {(hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body.name : "none")}.");
        }
    }

    private static void EquipmentSlot_UpdateTargets(On.RoR2.EquipmentSlot.orig_UpdateTargets orig, EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget)
    {
        // The game's targeting runs first, so everything below overwrites its result for this
        // update.
        orig(self, targetingEquipmentIndex, userShouldAnticipateTarget);

        if (!Ready || BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
        {
            // With the mod switched off, this mod's indicator is hidden rather than left on a
            // target that vanilla no longer aims at.
            if (self)
                ClearIndicator(self);
            return;
        }

        // Checked before the drone path because the owner's slot is not a drone slot and would
        // otherwise return at the owner lookup.
        if (redirectOwnerSlot && self == redirectOwnerSlot)
        {
            SubstituteRedirectedTarget(self, redirectDroneSlot, targetingEquipmentIndex);
            return;
        }

        CharacterBody droneBody = self ? self.characterBody : null;
        // Null for players, unowned minions and drones outside the configured scope, which keep
        // the game's target.
        CharacterMaster ownerMaster = droneBody ? DroneEquipmentOwnership.GetPlayerOwner(droneBody.master) : null;
        if (!ownerMaster)
            return;

        // The Woodsprite and other equipment draw no indicator, so one left over from a Recycler
        // or Tricorn is hidden.
        if (!DrivesIndicator(targetingEquipmentIndex))
            ClearIndicator(self);

        CharacterBody ownerBody = ownerMaster.GetBody();
        // With no owner body, or one without an input bank, there is no aim to follow: the
        // indicator is hidden and the game's target stays.
        if (!ownerBody || !ownerBody.inputBank)
        {
            ClearIndicator(self);
            return;
        }

        // The server always computes the target; a client does so only when it has effective
        // authority over the owner's body.
        if (!NetworkServer.active && !Util.HasEffectiveAuthority(ownerBody.gameObject))
            return;

        Ray aimRay = AimRayOf(ownerBody);

        // Equipment other than these three keeps the target the game picked.
        if (targetingEquipmentIndex == RoR2Content.Equipment.Recycle.equipmentIndex)
            ApplyRecyclerTarget(self, ownerBody, aimRay);
        else if (targetingEquipmentIndex == DLC1Content.Equipment.BossHunter.equipmentIndex)
            ApplyTricornTarget(self, droneBody, ownerBody, aimRay);
        else if (targetingEquipmentIndex == RoR2Content.Equipment.PassiveHealing.equipmentIndex)
            ApplyWoodspriteTarget(self, droneBody);
    }

    /// Only the Recycler and the Tricorn show this mod's indicator.
    private static bool DrivesIndicator(EquipmentIndex targetingEquipmentIndex) => targetingEquipmentIndex == RoR2Content.Equipment.Recycle.equipmentIndex || targetingEquipmentIndex == DLC1Content.Equipment.BossHunter.equipmentIndex;

    private static void ApplyRecyclerTarget(EquipmentSlot slot, CharacterBody ownerBody, Ray aimRay)
    {
        GenericPickupController pickup = FindPickup(slot, aimRay);
        SetTarget(slot, pickup);

        GameObject visualizer = null;
        Transform target = null;
        // With no pickup or no display, the visualizer and target stay null and Show hides the
        // indicator. Recycled pickups get the bad-indicator prefab.
        if (pickup && pickup.pickupDisplay)
        {
            visualizer = LegacyResourcesAPI.Load<GameObject>(pickup.Recycled ? "Prefabs/RecyclerBadIndicator" : "Prefabs/RecyclerIndicator");
            target = pickup.pickupDisplay.transform;
        }
        // The indicator is bound to the owner's body object, not to the drone.
        IndicatorFor(slot).Show(ownerBody.gameObject, visualizer, target);
    }

    // By default the drone searches for a boss around its own body; with tricornAimsWithOwner on it
    // searches along the owner's aim and shows the owner the indicator.
    private static void ApplyTricornTarget(EquipmentSlot slot, CharacterBody droneBody, CharacterBody ownerBody, Ray aimRay)
    {
        // A missing setting counts as off and selects the drone's own search.
        if (BetterEquipmentDrone.tricornAimsWithOwner == null || !BetterEquipmentDrone.tricornAimsWithOwner.Value)
            ApplySelfAimedTricornTarget(slot, droneBody);
        else
        {
            HurtBox hurtBox = AliveOrNull(FindRewardingBoss(droneBody, ownerBody, aimRay));
            SetTarget(slot, hurtBox);
            GameObject visualizer = hurtBox ? LegacyResourcesAPI.Load<GameObject>("Prefabs/BossHunterIndicator") : null;
            IndicatorFor(slot).Show(ownerBody.gameObject, visualizer, hurtBox ? hurtBox.transform : null);
        }
    }

    /// The drone picks the nearest rewarding boss around itself; only the server sets the target.
    private static void ApplySelfAimedTricornTarget(EquipmentSlot slot, CharacterBody droneBody)
    {
        // Self-aimed mode draws nothing, so an indicator left from owner-aimed mode is hidden.
        ClearIndicator(slot);

        // On clients the game's target is left in place.
        if (NetworkServer.active)
            SetTarget(slot, FindRewardingBossAround(droneBody));
    }

    private static HurtBox FindRewardingBoss(CharacterBody droneBody, CharacterBody ownerBody, Ray aimRay)
    {
        // Sorted by angle from the owner's aim, so the boss nearest the crosshair comes first; the
        // owner body is the line-of-sight viewer.
        SearchRewardingBosses(droneBody, aimRay.origin, aimRay.direction, BossMaxAngle, BullseyeSearch.SortMode.Angle, ownerBody);
        return FirstRewardingBoss();
    }

    private static HurtBox FindRewardingBossAround(CharacterBody droneBody)
    {
        Vector3 facing = droneBody.inputBank ? droneBody.inputBank.aimDirection : droneBody.transform.forward;
        // A 180 degree limit accepts every direction, so this becomes a nearest-first sweep around
        // the drone's core, with the drone itself as viewer.
        SearchRewardingBosses(droneBody, droneBody.corePosition, facing, 180f, BullseyeSearch.SortMode.Distance, droneBody);
        return AliveOrNull(FirstRewardingBoss());
    }

    private static void SearchRewardingBosses(CharacterBody droneBody, Vector3 origin, Vector3 direction, float maxAngle, BullseyeSearch.SortMode sortMode, CharacterBody viewer)
    {
        // With no team component the drone is treated as the Player team; the mask is built from
        // that team.
        TeamIndex droneTeam = droneBody.teamComponent ? droneBody.teamComponent.teamIndex : TeamIndex.Player;
        bossSearch.teamMaskFilter = TeamMask.GetUnprotectedTeams(droneTeam);
        bossSearch.sortMode = sortMode;
        bossSearch.filterByLoS = true;
        bossSearch.searchOrigin = origin;
        bossSearch.searchDirection = direction;
        bossSearch.maxAngleFilter = maxAngle;
        // Distance is unlimited, so the angle and line of sight are the only spatial limits.
        bossSearch.maxDistanceFilter = float.PositiveInfinity;
        bossSearch.viewer = viewer;
        bossSearch.RefreshCandidates();
        // Drops the drone's own body from the candidates gathered by the refresh.
        bossSearch.FilterOutGameObject(droneBody.gameObject);
    }

    private static HurtBox FirstRewardingBoss()
    {
        // Results come in the chosen sort order, so the first match is the best-ranked boss.
        foreach (HurtBox hurtBox in bossSearch.GetResults())
        {
            CharacterBody body = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.body : null;
            if (!body)
                continue;
            
            DeathRewards rewards = body.GetComponent<DeathRewards>();
            // A body counts only if its DeathRewards has a boss drop table and it lacks the Immune
            // buff.
            if (rewards && rewards.bossDropTable && !body.HasBuff(RoR2Content.Buffs.Immune))
                return hurtBox;
        }

        return null;
    }

    /// Aims the Woodsprite at the most injured living player on the drone's team.
    private static void ApplyWoodspriteTarget(EquipmentSlot slot, CharacterBody droneBody)
    {
        CharacterBody mostInjured = FindMostHurtPlayer(droneBody);
        // If no player is alive, or the chosen one has no main hurt box, the game's target is
        // kept.
        if (!mostInjured || !mostInjured.mainHurtBox)
            return;

        SetTarget(slot, mostInjured.mainHurtBox);
    }

    private static Ray AimRayOf(CharacterBody body) => new(body.inputBank.aimOrigin, body.inputBank.aimDirection);

    /// <summary>
    /// The result is cast with as, so a null return or any other type gives null.
    /// </summary>
    private static GenericPickupController FindPickup(EquipmentSlot searchSlot, Ray aimRay) => findPickupController.Invoke(searchSlot, new object[] { aimRay, PickupMaxAngle, PickupMaxDistance, true, true }) as GenericPickupController;

    private static HurtBox AliveOrNull(HurtBox hurtBox) => hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.alive ? hurtBox : null;

    /// <summary>
    /// Writes the slot's currentTarget as a UserTargetInfo built from a hurt box, or from a pickup
    /// in the overload below.
    /// </summary>
    private static void SetTarget(EquipmentSlot slot, HurtBox hurtBox) => currentTargetField.SetValue(slot, hurtBoxTargetConstructor.Invoke(new object[] { hurtBox }));

    /// <summary>
    /// A null pickup or hurt box is still passed to the constructor, so a search that finds nothing
    /// replaces the previous target.
    /// </summary>
    private static void SetTarget(EquipmentSlot slot, GenericPickupController pickup) => currentTargetField.SetValue(slot, pickupTargetConstructor.Invoke(new object[] { pickup }));

    /// This mod's indicator on the slot, added on first use.
    private static OwnerIndicator IndicatorFor(EquipmentSlot slot) => slot.GetComponent<OwnerIndicator>() ?? slot.gameObject.AddComponent<OwnerIndicator>();

    /// Hides only what this mod drew.
    private static void ClearIndicator(EquipmentSlot slot) => slot.GetComponent<OwnerIndicator>()?.Hide();

    /// The lowest health fraction among live players on the drone's team.
    private static CharacterBody FindMostHurtPlayer(CharacterBody droneBody)
    {
        if (!droneBody)
            return null;

        TeamIndex droneTeam = droneBody.teamComponent ? droneBody.teamComponent.teamIndex : TeamIndex.Player;
        CharacterBody mostInjured = null;
        // Starting at float.MaxValue lets the first living teammate win, and a tie keeps the
        // earlier player in instances order.
        float lowestFraction = float.MaxValue;

        foreach (PlayerCharacterMasterController pcmc in PlayerCharacterMasterController.instances)
        {
            CharacterBody body = pcmc && pcmc.master ? pcmc.master.GetBody() : null;
            if (!body || !body.healthComponent || !body.healthComponent.alive)
                continue;

            // A body without a team component is not excluded.
            if (body.teamComponent && body.teamComponent.teamIndex != droneTeam)
                continue;

            float fraction = body.healthComponent.healthFraction;
            if (fraction < lowestFraction)
            {
                lowestFraction = fraction;
                mostInjured = body;
            }
        }

        return mostInjured;
    }

    /// One indicator per drone slot, shown to the owner's body.
    private class OwnerIndicator : MonoBehaviour
    {
        private Indicator indicator;
        private GameObject ownerObject;

        public void Show(GameObject ownerBodyObject, GameObject visualizerPrefab, Transform target)
        {
            // The Indicator is built for one owner object, so a change of owner body drops the old
            // one before a new one is made.
            if (indicator != null && ownerObject != ownerBodyObject)
                Hide();

            // Any missing piece hides the indicator instead of leaving it on a stale target.
            if (!ownerBodyObject || !visualizerPrefab || !target)
            {
                Hide();
                return;
            }

            if (indicator == null)
            {
                // Built once per owner; later calls only swap the prefab and the target.
                indicator = new Indicator(ownerBodyObject, visualizerPrefab);
                ownerObject = ownerBodyObject;
            }

            indicator.visualizerPrefab = visualizerPrefab;
            indicator.targetTransform = target;
            
            indicator.active = true;
        }

        public void Hide()
        {
            if (indicator == null)
                return;

            // Deactivated before the reference is dropped so it stops drawing, and the next Show
            // builds a fresh Indicator.
            indicator.active = false;
            indicator = null;
            ownerObject = null;
        }

        /// <summary>
        /// Hides the indicator when the slot's object is destroyed, so none is left drawing for the
        /// owner.
        /// </summary>
        private void OnDestroy() => Hide();
    }
}
