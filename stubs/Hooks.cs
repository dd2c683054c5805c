// Stand-in for the MMHOOK hook events (On.RoR2, On.RoR2.Items, On.EntityStates.GoldGat). Each event
// wraps the game stand-in's method of the same name: the method runs its subscribed hooks around its
// own body, each hook's orig being the next one in, the last added outermost.
using System;
using System.Collections.Generic;

namespace On
{
    /// <summary>
    /// MMHOOK's events detour the method itself through MonoMod, so every call meets the hooks;
    /// here a hook runs only where a stub method passes its body through Wrap.
    /// </summary>
    internal sealed class HookList<THook, TOrig> where THook : Delegate where TOrig : Delegate
    {
        private readonly List<THook> hooks = new List<THook>();
        private readonly Func<THook, TOrig, TOrig> bind;

        internal HookList(Func<THook, TOrig, TOrig> bind)
        {
            this.bind = bind;
        }

        internal void Add(THook hook) => hooks.Add(hook);

        internal void Remove(THook hook) => hooks.Remove(hook);

        /// The method's own body inside every subscribed hook.
        internal TOrig Wrap(TOrig body)
        {
            TOrig orig = body;
            foreach (THook hook in hooks.ToArray())
                orig = bind(hook, orig);
            return orig;
        }
    }
}

namespace On.RoR2
{
    using CharacterMaster = global::RoR2.CharacterMaster;
    using EquipmentIndex = global::RoR2.EquipmentIndex;
    using TransformationType = global::RoR2.CharacterMasterNotificationQueue.TransformationType;

    public static class SummonMasterBehavior
    {
        public delegate CharacterMaster orig_OpenSummonReturnMaster(global::RoR2.SummonMasterBehavior self, global::RoR2.Interactor activator);
        public delegate CharacterMaster hook_OpenSummonReturnMaster(orig_OpenSummonReturnMaster orig, global::RoR2.SummonMasterBehavior self, global::RoR2.Interactor activator);
        internal static readonly HookList<hook_OpenSummonReturnMaster, orig_OpenSummonReturnMaster> openSummonReturnMaster = new((hook, next) => (self, activator) => hook(next, self, activator));
        public static event hook_OpenSummonReturnMaster OpenSummonReturnMaster { add => openSummonReturnMaster.Add(value); remove => openSummonReturnMaster.Remove(value); }
    }

    public static class EquipmentSlot
    {
        public delegate bool orig_PerformEquipmentAction(global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        public delegate bool hook_PerformEquipmentAction(orig_PerformEquipmentAction orig, global::RoR2.EquipmentSlot self, global::RoR2.EquipmentDef equipmentDef);
        internal static readonly HookList<hook_PerformEquipmentAction, orig_PerformEquipmentAction> performEquipmentAction = new((hook, next) => (self, equipmentDef) => hook(next, self, equipmentDef));
        public static event hook_PerformEquipmentAction PerformEquipmentAction { add => performEquipmentAction.Add(value); remove => performEquipmentAction.Remove(value); }

        public delegate void orig_UpdateTargets(global::RoR2.EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);
        public delegate void hook_UpdateTargets(orig_UpdateTargets orig, global::RoR2.EquipmentSlot self, EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget);
        internal static readonly HookList<hook_UpdateTargets, orig_UpdateTargets> updateTargets = new((hook, next) => (self, index, anticipate) => hook(next, self, index, anticipate));
        public static event hook_UpdateTargets UpdateTargets { add => updateTargets.Add(value); remove => updateTargets.Remove(value); }

        public delegate bool orig_ExecuteIfReady(global::RoR2.EquipmentSlot self);
        public delegate bool hook_ExecuteIfReady(orig_ExecuteIfReady orig, global::RoR2.EquipmentSlot self);
        internal static readonly HookList<hook_ExecuteIfReady, orig_ExecuteIfReady> executeIfReady = new((hook, next) => self => hook(next, self));
        public static event hook_ExecuteIfReady ExecuteIfReady { add => executeIfReady.Add(value); remove => executeIfReady.Remove(value); }
    }

    public static class Inventory
    {
        public delegate float orig_CalculateEquipmentCooldownScale(global::RoR2.Inventory self);
        public delegate float hook_CalculateEquipmentCooldownScale(orig_CalculateEquipmentCooldownScale orig, global::RoR2.Inventory self);
        internal static readonly HookList<hook_CalculateEquipmentCooldownScale, orig_CalculateEquipmentCooldownScale> calculateEquipmentCooldownScale = new((hook, next) => self => hook(next, self));
        public static event hook_CalculateEquipmentCooldownScale CalculateEquipmentCooldownScale { add => calculateEquipmentCooldownScale.Add(value); remove => calculateEquipmentCooldownScale.Remove(value); }
    }

    public static class CharacterMasterNotificationQueue
    {
        public delegate void orig_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType(CharacterMaster characterMaster, EquipmentIndex oldIndex, EquipmentIndex newIndex, TransformationType transformationType);
        public delegate void hook_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType(orig_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType orig, CharacterMaster characterMaster, EquipmentIndex oldIndex, EquipmentIndex newIndex, TransformationType transformationType);
        internal static readonly HookList<hook_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType, orig_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType> sendTransformNotification =
            new((hook, next) => (master, oldIndex, newIndex, type) => hook(next, master, oldIndex, newIndex, type));
        public static event hook_SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType SendTransformNotification_CharacterMaster_EquipmentIndex_EquipmentIndex_TransformationType
        {
            add => sendTransformNotification.Add(value);
            remove => sendTransformNotification.Remove(value);
        }
    }
}

namespace On.RoR2.Items
{
    public static class MultiShopCardUtils
    {
        public delegate void orig_OnPurchase(global::RoR2.CostTypeDef.PayCostContext context, int moneyCost);
        public delegate void hook_OnPurchase(orig_OnPurchase orig, global::RoR2.CostTypeDef.PayCostContext context, int moneyCost);
        internal static readonly HookList<hook_OnPurchase, orig_OnPurchase> onPurchase = new((hook, next) => (context, moneyCost) => hook(next, context, moneyCost));
        public static event hook_OnPurchase OnPurchase { add => onPurchase.Add(value); remove => onPurchase.Remove(value); }
    }
}

namespace On.EntityStates.GoldGat
{
    public static class BaseGoldGatState
    {
        public delegate void orig_OnEnter(global::EntityStates.GoldGat.BaseGoldGatState self);
        public delegate void hook_OnEnter(orig_OnEnter orig, global::EntityStates.GoldGat.BaseGoldGatState self);
        internal static readonly HookList<hook_OnEnter, orig_OnEnter> onEnter = new((hook, next) => self => hook(next, self));
        public static event hook_OnEnter OnEnter { add => onEnter.Add(value); remove => onEnter.Remove(value); }

        public delegate void orig_FixedUpdate(global::EntityStates.GoldGat.BaseGoldGatState self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.GoldGat.BaseGoldGatState self);
        internal static readonly HookList<hook_FixedUpdate, orig_FixedUpdate> fixedUpdate = new((hook, next) => self => hook(next, self));
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }
}
