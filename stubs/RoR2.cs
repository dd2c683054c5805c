// Stand-in for the game's RoR2 assembly (namespaces RoR2, RoR2.Items, EntityStates.GoldGat and
// HG.Reflection): the characters, equipment, items, catalogs, console and purchases that the plug-in
// calls, doing plainly what the game does. It is not the game: no combat, AI, physics or network.
// Host.Game loads it, steps it and spawns into it; what the game would show a player (equipment
// uses, indicators, toasts and chat) is kept in lists that the host reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates.GoldGat;
using Host;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Application
    {
        /// Invoked by the game's load step, once the catalogs are filled.
        public static Action onLoad;
    }

    public enum EquipmentIndex
    {
        None = -1
    }

    public enum ItemIndex
    {
        None = -1
    }

    public class EquipmentDef
    {
        public string name;
        public EquipmentIndex equipmentIndex;
    }

    public class ItemDef
    {
        public string name;
        public ItemIndex itemIndex;
    }

    public class BuffDef
    {
    }

    public static class EquipmentCatalog
    {
        private static readonly List<EquipmentDef> defs = new List<EquipmentDef>();

        internal static EquipmentDef Add(string name)
        {
            EquipmentDef def = new EquipmentDef { name = name, equipmentIndex = (EquipmentIndex)defs.Count };
            defs.Add(def);
            return def;
        }

        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => equipmentIndex >= 0 && (int)equipmentIndex < defs.Count ? defs[(int)equipmentIndex] : null;

        public static EquipmentIndex FindEquipmentIndex(string name) => defs.Find(def => def.name == name)?.equipmentIndex ?? EquipmentIndex.None;
    }

    public static class ItemCatalog
    {
        private static readonly List<ItemDef> defs = new List<ItemDef>();

        internal static ItemDef Add(string name)
        {
            ItemDef def = new ItemDef { name = name, itemIndex = (ItemIndex)defs.Count };
            defs.Add(def);
            return def;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < defs.Count ? defs[(int)itemIndex] : null;

        public static ItemIndex FindItemIndex(string name) => defs.Find(def => def.name == name)?.itemIndex ?? ItemIndex.None;
    }

    public static class MasterCatalog
    {
        public struct MasterIndex
        {
            internal readonly int value;

            internal MasterIndex(int value)
            {
                this.value = value;
            }

            public static readonly MasterIndex none = new MasterIndex(-1);

            public bool isValid => value >= 0;

            public static bool operator ==(MasterIndex a, MasterIndex b) => a.value == b.value;

            public static bool operator !=(MasterIndex a, MasterIndex b) => a.value != b.value;

            public override bool Equals(object other) => other is MasterIndex index && index == this;

            public override int GetHashCode() => value;
        }

        internal static readonly List<GameObject> prefabs = new List<GameObject>();

        /// A master prefab: a game object whose CharacterMaster carries its index.
        internal static void Add(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.AddComponent<CharacterMaster>().masterIndex = new MasterIndex(prefabs.Count);
            prefabs.Add(prefab);
        }

        public static MasterIndex FindMasterIndex(string name) => new MasterIndex(prefabs.FindIndex(prefab => prefab.name == name));

        public static GameObject GetMasterPrefab(MasterIndex masterIndex) => masterIndex.isValid ? prefabs[masterIndex.value] : null;
    }

    /// The defs that the game's content packs name, each filled by the load step under its field's name.
    public static class RoR2Content
    {
        public static class Equipment
        {
            public static EquipmentDef Meteor, CommandMissile, PassiveHealing, BurnNearby, Tonic, FireBallDash, Blackhole, TeamWarCry,
                Scanner, DroneBackup, QuestVolatileBattery, Cleanse, Fruit, GainArmor, Recycle;
        }

        public static class Items
        {
            public static ItemDef EnergizedOnEquipmentUse, EquipmentMagazine, AutoCastEquipment, RandomEquipmentTrigger, MoreMissile, Talisman;
        }

        public static class Buffs
        {
            public static BuffDef Energized, Immune;
        }
    }

    public static class DLC1Content
    {
        public static class Equipment
        {
            public static EquipmentDef BossHunter, BossHunterConsumed, LunarPortalOnUse, MultiShopCard;
        }
    }

    public static class DLC2Content
    {
        public static class Equipment
        {
            public static EquipmentDef HealAndRevive;
        }
    }

    public static class DLC3Content
    {
        public static class Equipment
        {
            public static EquipmentDef DroneShockDamage;
        }
    }

    public class CharacterMaster : MonoBehaviour
    {
        private static uint lastNetId;

        /// <summary>
        /// A counting uint in this stub; in the game netId is the networking layer's
        /// NetworkInstanceId, which MinionGroup.FindGroup also takes there.
        /// </summary>
        public uint netId { get; } = ++lastNetId;
        public MasterCatalog.MasterIndex masterIndex = MasterCatalog.MasterIndex.none;
        public uint money;
        internal CharacterBody body;

        public Inventory inventory => GetComponent<Inventory>();
        public MinionOwnership minionOwnership => GetComponent<MinionOwnership>();
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public bool hasBody => body;

        public CharacterBody GetBody() => body;

        public void GiveMoney(uint amount) => money += amount;
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();

        public NetworkUser networkUser;

        public CharacterMaster master => GetComponent<CharacterMaster>();

        /// <summary>
        /// This list follows Awake and OnDestroy here; the game's list follows OnEnable and
        /// OnDisable.
        /// </summary>
        private void Awake() => instances.Add(this);

        private void OnDestroy() => instances.Remove(this);
    }

    public class NetworkUser : UnityEngine.Object
    {
        public string userName;
        public CharacterMaster master;
    }

    public class MinionOwnership : MonoBehaviour
    {
        public CharacterMaster ownerMaster;

        public class MinionGroup
        {
            public MinionOwnership[] members;

            /// The minions whose owner has this net id, or null when it has none.
            public static MinionGroup FindGroup(uint ownerId)
            {
                MinionOwnership[] members = GameObject.Live<MinionOwnership>().Where(minion => minion.ownerMaster && minion.ownerMaster.netId == ownerId).ToArray();
                return members.Length > 0 ? new MinionGroup { members = members } : null;
            }
        }
    }

    public class CharacterBody : MonoBehaviour
    {
        public CharacterMaster master;
        public bool outOfCombat;
        private readonly Dictionary<BuffDef, float> buffEndTimes = new Dictionary<BuffDef, float>();

        public Inventory inventory => master ? master.inventory : null;
        public EquipmentSlot equipmentSlot => GetComponent<EquipmentSlot>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HurtBox mainHurtBox => GetComponent<HurtBox>();
        public Vector3 corePosition => transform.position;

        public void AddTimedBuff(BuffDef buffDef, float duration) => buffEndTimes[buffDef] = Time.time + duration;

        /// Seconds left on a timed buff; 0 once it has run out or was never given.
        public float GetBuffTimeLeft(BuffDef buffDef) => buffEndTimes.TryGetValue(buffDef, out float end) ? Math.Max(0f, end - Time.time) : 0f;

        public bool HasBuff(BuffDef buffDef) => GetBuffTimeLeft(buffDef) > 0f;
    }

    public class HealthComponent : MonoBehaviour
    {
        /// <summary>
        /// A fixed maximum of 100 in this stub; the game takes full health from the body's stats.
        /// </summary>
        private const float FullHealth = 100f;

        public float health = FullHealth;

        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float healthFraction => health / FullHealth;
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
    }

    public enum TeamIndex
    {
        Player,
        Monster
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex;
    }

    public struct TeamMask
    {
        private int mask;

        internal bool HasTeam(TeamIndex teamIndex) => (mask & (1 << (int)teamIndex)) != 0;

        public static TeamMask GetUnprotectedTeams(TeamIndex teamIndex) => new TeamMask { mask = ~(1 << (int)teamIndex) };
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = new Vector3(0f, 0f, 1f);

        public Vector3 aimOrigin => transform.position;
    }

    public class Interactor : MonoBehaviour
    {
    }

    public class DeathRewards : MonoBehaviour
    {
        public PickupDropTable bossDropTable;
    }

    public class PickupDropTable : UnityEngine.Object
    {
    }

    public class PickupDisplay : MonoBehaviour
    {
    }

    public class GenericPickupController : MonoBehaviour
    {
        public PickupDisplay pickupDisplay;
        public bool Recycled;
    }

    /// <summary>
    /// In the game HasEffectiveAuthority answers from the object's network identity; this stub's
    /// version gives true for every object, a null one included.
    /// </summary>
    public static class Util
    {
        /// The host is the server and has authority over every object.
        public static bool HasEffectiveAuthority(GameObject gameObject) => true;
    }

    public static class LegacyResourcesAPI
    {
        private static readonly Dictionary<string, UnityEngine.Object> loaded = new Dictionary<string, UnityEngine.Object>();

        /// A blank placeholder game object for each path.
        public static T Load<T>(string path) where T : UnityEngine.Object
        {
            if (!loaded.TryGetValue(path, out UnityEngine.Object asset) || !asset)
                loaded[path] = asset = new GameObject(path);
            return (T)asset;
        }
    }

    public class Indicator
    {
        /// The active indicators, as the game would draw them.
        public static readonly List<Indicator> shown = new List<Indicator>();

        public readonly GameObject owner;
        public GameObject visualizerPrefab;
        public Transform targetTransform;

        public Indicator(GameObject owner, GameObject visualizerPrefab)
        {
            this.owner = owner;
            this.visualizerPrefab = visualizerPrefab;
        }

        public bool active
        {
            get => shown.Contains(this);
            set
            {
                shown.Remove(this);
                if (value)
                    shown.Add(this);
            }
        }
    }

    public class BullseyeSearch
    {
        public enum SortMode
        {
            Distance,
            Angle
        }

        public TeamMask teamMaskFilter;
        public SortMode sortMode;
        public bool filterByLoS;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float maxAngleFilter;
        public float maxDistanceFilter;
        public CharacterBody viewer;
        private List<HurtBox> candidates = new List<HurtBox>();

        /// The living hurt boxes of the masked teams inside the cone, sorted. There are no walls, so
        /// line of sight always holds.
        public void RefreshCandidates()
        {
            candidates = GameObject.Live<HurtBox>()
                .Where(hurtBox => hurtBox.healthComponent.alive && teamMaskFilter.HasTeam(hurtBox.healthComponent.body.teamComponent.teamIndex))
                .Where(hurtBox => Vector3.Angle(searchDirection, hurtBox.transform.position - searchOrigin) <= maxAngleFilter
                    && Vector3.Distance(searchOrigin, hurtBox.transform.position) <= maxDistanceFilter)
                .OrderBy(hurtBox => sortMode == SortMode.Angle
                    ? Vector3.Angle(searchDirection, hurtBox.transform.position - searchOrigin)
                    : Vector3.Distance(searchOrigin, hurtBox.transform.position))
                .ToList();
        }

        public void FilterOutGameObject(GameObject gameObject) => candidates.RemoveAll(hurtBox => hurtBox.healthComponent.body.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates;
    }

    /// <summary>
    /// Only the index and charges are kept; the game's state also holds when the next charge is
    /// ready, and no step in this stub refills a spent charge.
    /// </summary>
    public struct EquipmentState
    {
        public static readonly EquipmentState empty = new EquipmentState { equipmentIndex = EquipmentIndex.None };

        public EquipmentIndex equipmentIndex;
        public byte charges;
    }

    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemDef, int> items = new Dictionary<ItemDef, int>();
        private readonly List<List<EquipmentState>> equipment = new List<List<EquipmentState>>();
        public bool equipmentDisabled;

        public int GetItemCountPermanent(ItemDef itemDef) => items.TryGetValue(itemDef, out int count) ? count : 0;

        public int GetItemCountEffective(ItemDef itemDef) => GetItemCountPermanent(itemDef);

        public void GiveItemPermanent(ItemDef itemDef, int count) => items[itemDef] = GetItemCountPermanent(itemDef) + count;

        public void RemoveItemPermanent(ItemDef itemDef, int count) => items[itemDef] = Math.Max(0, GetItemCountPermanent(itemDef) - count);

        /// 0.85 for each Fuel Cell stack.
        public float CalculateEquipmentCooldownScale() =>
            On.RoR2.Inventory.calculateEquipmentCooldownScale.Wrap(self => (float)Math.Pow(0.85, self.GetItemCountEffective(RoR2Content.Items.EquipmentMagazine)))(this);

        public int GetEquipmentSlotCount() => equipment.Count;

        public int GetEquipmentSetCount(uint slot) => equipment[(int)slot].Count;

        public EquipmentState GetEquipment(uint slot, uint set) =>
            slot < equipment.Count && set < equipment[(int)slot].Count ? equipment[(int)slot][(int)set] : EquipmentState.empty;

        public void SetEquipment(EquipmentState equipmentState, uint slot, uint set)
        {
            while (equipment.Count <= slot)
                equipment.Add(new List<EquipmentState>());
            while (equipment[(int)slot].Count <= set)
                equipment[(int)slot].Add(EquipmentState.empty);
            equipment[(int)slot][(int)set] = equipmentState;
        }

        /// Puts the equipment in the current slot and set, with one charge unless the current
        /// charges are kept.
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, bool keepCharges) =>
            SetEquipment(new EquipmentState { equipmentIndex = newEquipmentIndex, charges = keepCharges ? GetEquipment(0, 0).charges : (byte)1 }, 0, 0);

        public EquipmentIndex currentEquipmentIndex => GetEquipment(0, 0).equipmentIndex;

        public bool GetEquipmentDisabled() => equipmentDisabled;
    }

    public class EquipmentSlot : MonoBehaviour
    {
        public struct UserTargetInfo
        {
            public readonly HurtBox hurtBox;
            public readonly GenericPickupController pickupController;

            public UserTargetInfo(HurtBox source)
            {
                hurtBox = source;
                pickupController = null;
            }

            public UserTargetInfo(GenericPickupController source)
            {
                hurtBox = null;
                pickupController = source;
            }
        }

        /// Every equipment use: whose body used what, and at which body when the slot held one.
        public static readonly List<(CharacterBody user, EquipmentDef equipment, CharacterBody target)> uses = new List<(CharacterBody, EquipmentDef, CharacterBody)>();

        private UserTargetInfo currentTarget;

        public CharacterBody characterBody => GetComponent<CharacterBody>();
        private Inventory inventory => characterBody.inventory;
        public EquipmentIndex equipmentIndex => inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
        public int stock => inventory ? inventory.GetEquipment(0, 0).charges : 0;

        /// Uses the equipment when the slot has some and a charge for it, and spends the charge on success.
        public bool ExecuteIfReady() => On.RoR2.EquipmentSlot.executeIfReady.Wrap(self => self.Execute())(this);

        private bool Execute()
        {
            if (equipmentIndex == EquipmentIndex.None || stock <= 0 || !PerformEquipmentAction(EquipmentCatalog.GetEquipmentDef(equipmentIndex)))
                return false;
            OnEquipmentExecuted();
            return true;
        }

        /// <summary>
        /// This only takes one charge off; the game's version also applies on-use item effects such
        /// as EnergizedOnEquipmentUse.
        /// </summary>
        public void OnEquipmentExecuted()
        {
            EquipmentState state = inventory.GetEquipment(0, 0);
            state.charges--;
            inventory.SetEquipment(state, 0, 0);
        }

        private bool PerformEquipmentAction(EquipmentDef equipmentDef) =>
            On.RoR2.EquipmentSlot.performEquipmentAction.Wrap((self, def) => self.Perform(def))(this, equipmentDef);

        /// Recycler turns the targeted pickup into a recycled one, Tricorn kills the targeted boss and
        /// is consumed; both fail without a target. Anything else just succeeds.
        private bool Perform(EquipmentDef equipmentDef)
        {
            if (equipmentDef == RoR2Content.Equipment.Recycle)
            {
                UpdateTargets(equipmentDef.equipmentIndex, false);
                GenericPickupController pickup = currentTarget.pickupController;
                if (!pickup || pickup.Recycled)
                    return false;
                // The game also rerolls the pickup into another of the same tier; this stub only
                // sets the flag.
                pickup.Recycled = true;
            }
            else if (equipmentDef == DLC1Content.Equipment.BossHunter)
            {
                UpdateTargets(equipmentDef.equipmentIndex, false);
                if (!currentTarget.hurtBox)
                    return false;
                // The game also drops an item from the boss's drop table; here only the target's
                // health is zeroed.
                currentTarget.hurtBox.healthComponent.health = 0f;
                EquipmentIndex consumed = DLC1Content.Equipment.BossHunterConsumed.equipmentIndex;
                inventory.SetEquipmentIndex(consumed, true);
                CharacterMasterNotificationQueue.SendTransformNotification(characterBody.master, equipmentDef.equipmentIndex, consumed, CharacterMasterNotificationQueue.TransformationType.Default);
            }
            uses.Add((characterBody, equipmentDef, currentTarget.hurtBox ? currentTarget.hurtBox.healthComponent.body : null));
            return true;
        }

        /// The game's own search is not rebuilt: the slot is left without a target.
        private void UpdateTargets(EquipmentIndex targetingEquipmentIndex, bool userShouldAnticipateTarget) =>
            On.RoR2.EquipmentSlot.updateTargets.Wrap((self, index, anticipate) => self.currentTarget = default)(this, targetingEquipmentIndex, userShouldAnticipateTarget);

        private void FixedUpdate()
        {
            if (equipmentIndex != EquipmentIndex.None)
                UpdateTargets(equipmentIndex, false);
        }

        /// The live pickup nearest the ray's direction within the angle and distance; there are no
        /// walls, so line of sight always holds.
        private GenericPickupController FindPickupController(Ray aimRay, float maxAngle, float maxDistance, bool requireLoS, bool requireTransmutable) =>
            GameObject.Live<GenericPickupController>()
                .Where(pickup => Vector3.Angle(aimRay.direction, pickup.transform.position - aimRay.origin) <= maxAngle
                    && Vector3.Distance(aimRay.origin, pickup.transform.position) <= maxDistance)
                .OrderBy(pickup => Vector3.Angle(aimRay.direction, pickup.transform.position - aimRay.origin))
                .FirstOrDefault();
    }

    public class CharacterMasterNotificationQueue
    {
        public enum TransformationType
        {
            Default
        }

        /// The transform toasts sent, as the players would see them.
        public static readonly List<(CharacterMaster master, EquipmentIndex oldIndex, EquipmentIndex newIndex)> transformNotifications =
            new List<(CharacterMaster, EquipmentIndex, EquipmentIndex)>();

        public static void SendTransformNotification(CharacterMaster characterMaster, EquipmentIndex oldIndex, EquipmentIndex newIndex, TransformationType transformationType) =>
            On.RoR2.CharacterMasterNotificationQueue.sendTransformNotification.Wrap((master, from, to, type) => transformNotifications.Add((master, from, to)))(characterMaster, oldIndex, newIndex, transformationType);
    }

    /// A broken drone: repairing it summons its master.
    public class SummonMasterBehavior : MonoBehaviour
    {
        public MasterCatalog.MasterIndex masterIndex;

        /// Spawns a master of this index, with a body, owned by the master of the activator's body.
        public CharacterMaster OpenSummonReturnMaster(Interactor activator) =>
            On.RoR2.SummonMasterBehavior.openSummonReturnMaster.Wrap((self, interactor) =>
            {
                // The broken drone stays after summoning in this stub; the game removes it when
                // its destroyAfterSummoning flag is set.
                CharacterMaster master = Game.Spawn(MasterCatalog.GetMasterPrefab(self.masterIndex).name, interactor.GetComponent<CharacterBody>().master);
                master.masterIndex = self.masterIndex;
                return master;
            })(this, activator);
    }

    public class CostTypeDef
    {
        public class PayCostContext
        {
            public CharacterMaster activatorMaster;
            public GameObject purchasedObject;
        }
    }

    public class PurchaseInteraction : MonoBehaviour
    {
        public int cost;
        public bool available = true;

        /// Takes the cost from the buyer's money, then closes this terminal and, for a multishop,
        /// the others.
        public void OnInteractionBegin(Interactor activator)
        {
            CharacterMaster buyer = activator.GetComponent<CharacterBody>().master;
            // No check that the buyer can pay is made here; the game lets a purchase through only
            // when the cost is affordable.
            buyer.money -= (uint)cost;
            Items.MultiShopCardUtils.OnPurchase(new CostTypeDef.PayCostContext { activatorMaster = buyer, purchasedObject = gameObject }, cost);
            available = false;
            GetComponent<ShopTerminalBehavior>()?.serverMultiShopController?.OnPurchase(this);
        }
    }

    public class ShopTerminalBehavior : MonoBehaviour
    {
        public MultiShopController serverMultiShopController;
    }

    public class MultiShopController : MonoBehaviour
    {
        public readonly List<PurchaseInteraction> terminals = new List<PurchaseInteraction>();
        private readonly HashSet<PurchaseInteraction> keptOpen = new HashSet<PurchaseInteraction>();

        public void SetCloseOnTerminalPurchase(PurchaseInteraction terminalPurchaseInteraction, bool doCloseMultiShop)
        {
            if (!doCloseMultiShop)
                keptOpen.Add(terminalPurchaseInteraction);
        }

        /// Closes the other terminals, unless this purchase asked to keep them open.
        internal void OnPurchase(PurchaseInteraction purchased)
        {
            if (keptOpen.Remove(purchased))
                return;
            foreach (PurchaseInteraction terminal in terminals)
                terminal.available = false;
        }
    }

    public class NetworkedBodyAttachment : MonoBehaviour
    {
        public CharacterBody attachedBody;
    }

    public class EntityStateMachine : MonoBehaviour
    {
        private BaseGoldGatState state;

        public void SetState(BaseGoldGatState newState)
        {
            state = newState;
            newState.outer = this;
            newState.OnEnter();
        }

        private void FixedUpdate() => state?.FixedUpdate();
    }

    [Flags]
    public enum ConVarFlags
    {
        ExecuteOnServer = 1
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class ConCommandAttribute : HG.Reflection.SearchableAttribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public struct ConCommandArgs
    {
        public NetworkUser sender;
    }

    public class Console : UnityEngine.Object
    {
        public static Console instance { get; internal set; }

        private readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>();

        /// Collects the [ConCommand] static methods of the loaded assemblies that opt in.
        internal Console()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.IsDefined(typeof(HG.Reflection.SearchableAttribute.OptInAttribute))))
                foreach (MethodInfo method in assembly.GetTypes().SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)))
                    foreach (ConCommandAttribute command in method.GetCustomAttributes<ConCommandAttribute>())
                        commands[command.commandName] = method;
        }

        /// The host is the server, so every command runs at once; an unknown one is reported.
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit)
        {
            // cmd must be a bare command name here; the game splits the submitted line into the
            // command and its arguments.
            if (commands.TryGetValue(cmd, out MethodInfo method))
                method.Invoke(null, new object[] { new ConCommandArgs { sender = sender } });
            else
                System.Console.WriteLine($"Unknown command: {cmd}");
        }
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser;
    }

    public static class LocalUserManager
    {
        /// The host's own player: the first player spawned.
        public static LocalUser GetFirstLocalUser() =>
            PlayerCharacterMasterController.instances.Count > 0 ? new LocalUser { currentNetworkUser = PlayerCharacterMasterController.instances[0].networkUser } : null;
    }

    public static class Chat
    {
        /// The chat lines broadcast, as the players would read them.
        public static readonly List<string> log = new List<string>();

        public class SimpleChatMessage
        {
            public string baseToken;
            public string[] paramTokens;
        }

        /// <summary>
        /// The base token serves as the format string itself; the game first looks it up as a
        /// language token.
        /// </summary>
        public static void SendBroadcastChat(SimpleChatMessage message) => log.Add(string.Format(message.baseToken, message.paramTokens));
    }

    public class Run
    {
        public static event Action<Run> onRunStartGlobal;

        internal static void Start() => onRunStartGlobal?.Invoke(new Run());
    }
}

namespace RoR2.Items
{
    public static class MultiShopCardUtils
    {
        /// The game's own card effect: a card with a charge in the buyer's slot refunds a tenth of the
        /// cost and spends the charge.
        public static void OnPurchase(CostTypeDef.PayCostContext context, int moneyCost) =>
            On.RoR2.Items.MultiShopCardUtils.onPurchase.Wrap((purchase, cost) =>
            {
                EquipmentSlot slot = purchase.activatorMaster.GetBody().equipmentSlot;
                if (slot.equipmentIndex != DLC1Content.Equipment.MultiShopCard.equipmentIndex || slot.stock <= 0)
                    return;
                // The game's card also keeps a multishop open after the purchase; this stub only
                // refunds and spends the charge.
                purchase.activatorMaster.GiveMoney((uint)(cost / 10));
                slot.OnEquipmentExecuted();
            })(context, moneyCost);
    }
}

namespace EntityStates.GoldGat
{
    /// The Crowdfunder's state: fires while shouldFire is set, one bullet a fixed step, each paid
    /// from bodyMaster's money.
    public class BaseGoldGatState
    {
        /// <summary>
        /// A flat cost in this stub; in the game the gold per bullet grows during a run.
        /// </summary>
        private const uint BulletCost = 1;

        public RoR2.EntityStateMachine outer;
        public bool shouldFire;
        private RoR2.CharacterMaster bodyMaster;

        public void OnEnter() =>
            On.EntityStates.GoldGat.BaseGoldGatState.onEnter.Wrap(self => self.bodyMaster = self.outer.GetComponent<RoR2.NetworkedBodyAttachment>().attachedBody.master)(this);

        public void FixedUpdate()
        {
            On.EntityStates.GoldGat.BaseGoldGatState.fixedUpdate.Wrap(self => { })(this);
            if (shouldFire && bodyMaster && bodyMaster.money >= BulletCost)
                bodyMaster.money -= BulletCost;
        }
    }
}

namespace HG.Reflection
{
    public class SearchableAttribute : Attribute
    {
        /// Marks an assembly whose searchable attributes, such as [ConCommand], the game collects.
        [AttributeUsage(AttributeTargets.Assembly)]
        public class OptInAttribute : Attribute
        {
        }
    }
}
