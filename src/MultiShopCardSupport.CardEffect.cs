using RoR2;

namespace BetterEquipmentDronePlugin
{
    internal static partial class MultiShopCardSupport
    {
        /// <summary>
        /// Gives the buyer the Executive Card's effect out of a minion's card: a refund of part of
        /// the cost, a multishop left open, and one charge spent from the card's slot.
        /// </summary>
        private static void ApplyCardEffect(CostTypeDef.PayCostContext context, int moneyCost, CharacterBody buyerBody, EquipmentSlot cardSlot)
        {
            buyerBody.master.GiveMoney((uint)(moneyCost * RefundFraction));

            // A multishop terminal would close its siblings after the purchase; the card keeps them
            // open.
            ShopTerminalBehavior terminal = context.purchasedObject ? context.purchasedObject.GetComponent<ShopTerminalBehavior>() : null;
            if (terminal && terminal.serverMultiShopController)
            {
                terminal.serverMultiShopController.SetCloseOnTerminalPurchase(context.purchasedObject.GetComponent<PurchaseInteraction>(), false);
            }

            // Spends the card's stock, since a card counts as usable only while it has one.
            cardSlot.OnEquipmentExecuted();
            Log.Debug($"Executive Card on '{cardSlot.characterBody?.name}' covered a purchase of {moneyCost} by '{DroneEquipmentOwnership.Describe(buyerBody.master)}'.");
        }
    }
}
