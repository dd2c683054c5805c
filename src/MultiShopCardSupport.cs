using RoR2;
using UnityEngine.Networking;

namespace BetterEquipmentDronePlugin
{
    /// <summary>
    /// After a purchase, if the buyer holds no usable Multi-Shop Card, applies the card effect
    /// from a usable card held by one of the buyer's minions, or, with the cross-player option,
    /// by another player's minions. Server-only.
    /// </summary>
    internal static partial class MultiShopCardSupport
    {
        private const float RefundFraction = 0.1f;

        internal static void Init()
        {
            On.RoR2.Items.MultiShopCardUtils.OnPurchase += MultiShopCardUtils_OnPurchase;
        }

        internal static void Dispose()
        {
            On.RoR2.Items.MultiShopCardUtils.OnPurchase -= MultiShopCardUtils_OnPurchase;
        }

        private static void MultiShopCardUtils_OnPurchase(On.RoR2.Items.MultiShopCardUtils.orig_OnPurchase orig, CostTypeDef.PayCostContext context, int moneyCost)
        {
            // Read before orig, because the buyer's own card spends its charge there and a card on
            // its last charge would then look unusable to the check below.
            bool buyerCardUsable = GetUsableCardSlot(context.activatorMaster);
            // orig runs before the minion check so the buyer's own card, if usable, applies its
            // effect first.
            orig.Invoke(context, moneyCost);

            if (!NetworkServer.active)
            {
                return;
            }
            if (BetterEquipmentDrone.modEnabled == null || !BetterEquipmentDrone.modEnabled.Value)
            {
                return;
            }

            CharacterMaster activator = context.activatorMaster;
            if (!activator || !activator.hasBody || !activator.playerCharacterMasterController)
            {
                return;
            }

            // The buyer's own card already handled the purchase.
            if (buyerCardUsable)
            {
                return;
            }

            // Own minions first, then (optionally) other players' minions.
            EquipmentSlot targetSlot = FindMinionCardSlot(activator)
                ?? FindOtherPlayersMinionCardSlot(activator);
            if (!targetSlot)
            {
                return;
            }

            ApplyCardEffect(context, moneyCost, activator.GetBody(), targetSlot);
        }

        /// <summary>
        /// The master's card slot, if it holds an enabled Multi-Shop Card with at least one stock.
        /// </summary>
        private static EquipmentSlot GetUsableCardSlot(CharacterMaster master)
        {
            if (!master || !master.hasBody || !master.inventory)
            {
                return null;
            }
            // Disabled equipment or a different item makes a card unusable even if the slot has
            // stock.
            if (master.inventory.currentEquipmentIndex != DLC1Content.Equipment.MultiShopCard.equipmentIndex
                || master.inventory.GetEquipmentDisabled())
            {
                return null;
            }
            EquipmentSlot slot = master.GetBody()?.equipmentSlot;
            return (slot && slot.stock > 0) ? slot : null;
        }

        /// <summary>
        /// First usable card among another player's minions, or null. Only with the
        /// cross-player option.
        /// </summary>
        private static EquipmentSlot FindOtherPlayersMinionCardSlot(CharacterMaster buyer)
        {
            if (BetterEquipmentDrone.cardCoversAllPlayers == null || !BetterEquipmentDrone.cardCoversAllPlayers.Value)
            {
                return null;
            }
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                if (player && player.master && player.master != buyer)
                {
                    EquipmentSlot slot = FindMinionCardSlot(player.master);
                    if (slot)
                    {
                        return slot;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// First usable card among an owner's minions, read from the owner's minion group.
        /// </summary>
        private static EquipmentSlot FindMinionCardSlot(CharacterMaster owner)
        {
            // Minions are found through the owner's network id, so masters outside that group are
            // never searched.
            MinionOwnership.MinionGroup group = MinionOwnership.MinionGroup.FindGroup(owner.netId);
            if (group == null)
            {
                return null;
            }
            foreach (MinionOwnership minion in group.members)
            {
                if (!minion)
                {
                    continue;
                }
                EquipmentSlot slot = GetUsableCardSlot(minion.GetComponent<CharacterMaster>());
                if (slot)
                {
                    return slot;
                }
            }
            return null;
        }
    }
}
