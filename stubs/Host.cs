// Host-side helpers for what the game and its loader do by themselves: loading a plug-in, loading
// the game, stepping a frame, spawning characters, buying a drone, pressing a key and starting a run.
// A stand-in, not the game.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    public static class Game
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

        internal static bool IsPressed(KeyCode key) => pressed.Contains(key);

        /// Creates the plug-in on its own game object and lists it with the chainloader.
        public static T LoadPlugin<T>() where T : BaseUnityPlugin, new()
        {
            T plugin = new GameObject(typeof(T).Name).AddComponent<T>();
            Chainloader.PluginInfos[typeof(T).GetCustomAttribute<BepInPlugin>().GUID] = plugin;
            return plugin;
        }

        /// Fills the catalogs and content fields, each def named by its field, opens the console and
        /// invokes RoR2Application.onLoad.
        public static void Load()
        {
            foreach (Type content in new[] { typeof(RoR2Content), typeof(DLC1Content), typeof(DLC2Content), typeof(DLC3Content) })
            {
                foreach (FieldInfo field in content.GetNestedTypes().SelectMany(group => group.GetFields()).Where(field => field.GetValue(null) == null))
                {
                    field.SetValue(null, field.FieldType == typeof(EquipmentDef) ? EquipmentCatalog.Add(field.Name)
                        : field.FieldType == typeof(ItemDef) ? ItemCatalog.Add(field.Name) : (object)new BuffDef());
                }
            }
            if (MasterCatalog.prefabs.Count == 0)
                MasterCatalog.Add("EquipmentDroneMaster");
            RoR2.Console.instance = new RoR2.Console();
            RoR2Application.onLoad?.Invoke();
        }

        /// One fixed step and one frame: advances the time, then calls FixedUpdate and Update on the
        /// live components that have them. A key pressed before counts in this frame only.
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (string message in new[] { "FixedUpdate", "Update" })
            {
                foreach (Component component in GameObject.Live<Component>().ToArray())
                {
                    if (component)
                        Object.Call(component, message);
                }
            }
            pressed.Clear();
        }

        public static void Press(KeyCode key) => pressed.Add(key);

        public static void StartRun() => Run.Start();

        /// A master with inventory and minion ownership, and its body with equipment slot, health,
        /// team, aim, hurt box and interactor.
        public static CharacterMaster Spawn(string name, CharacterMaster owner = null, TeamIndex team = TeamIndex.Player)
        {
            GameObject masterObject = new GameObject(name);
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<Inventory>();
            masterObject.AddComponent<MinionOwnership>().ownerMaster = owner;

            GameObject bodyObject = new GameObject(name + "Body");
            master.body = bodyObject.AddComponent<CharacterBody>();
            master.body.master = master;
            bodyObject.AddComponent<EquipmentSlot>();
            bodyObject.AddComponent<HealthComponent>();
            bodyObject.AddComponent<TeamComponent>().teamIndex = team;
            bodyObject.AddComponent<InputBankTest>();
            bodyObject.AddComponent<HurtBox>();
            bodyObject.AddComponent<Interactor>();
            return master;
        }

        public static CharacterMaster SpawnPlayer(string userName)
        {
            CharacterMaster master = Spawn(userName);
            master.gameObject.AddComponent<PlayerCharacterMasterController>().networkUser = new NetworkUser { userName = userName, master = master };
            return master;
        }

        /// The buyer repairs a broken Equipment Drone.
        public static CharacterMaster BuyDrone(CharacterMaster buyer)
        {
            SummonMasterBehavior brokenDrone = new GameObject("EquipmentDroneBroken").AddComponent<SummonMasterBehavior>();
            brokenDrone.masterIndex = MasterCatalog.FindMasterIndex("EquipmentDroneMaster");
            return brokenDrone.OpenSummonReturnMaster(buyer.GetBody().GetComponent<Interactor>());
        }

        /// Destroys every game object but the master prefabs, plug-ins included, and empties what
        /// the players were shown.
        public static void Clear()
        {
            foreach (GameObject gameObject in GameObject.live.Except(MasterCatalog.prefabs).ToArray())
                Object.Destroy(gameObject);
            EquipmentSlot.uses.Clear();
            CharacterMasterNotificationQueue.transformNotifications.Clear();
            Chat.log.Clear();
        }
    }
}
