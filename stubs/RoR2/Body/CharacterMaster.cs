// Stand-in for Risk of Rain 2's CharacterMaster, PlayerCharacterMasterController, Inventory and
// Loadout (the game can't be had here): the master spawns and owns its body, holds money,
// inventory, team and the loadout its body's skills take their variants from (and its skin); the player
// controller feeds the body's input bank from what the host says the player presses.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    // Stand-in only: the buttons the host presses for a player (PlayerCharacterMasterController.standInButtons).
    [Flags]
    public enum Buttons
    {
        Skill1 = 1,
        Skill2 = 2,
        Skill3 = 4,
        Skill4 = 8,
        Jump = 16,
        Sprint = 32,
        Interact = 64,
        ActivateEquipment = 128
    }
}

namespace RoR2
{
    public class CharacterMaster : NetworkBehaviour
    {
        private static readonly List<CharacterMaster> instancesList = new List<CharacterMaster>();

        public GameObject bodyPrefab;
        public bool spawnOnStart;
        public bool isBoss;
        public uint money;
        [SerializeField] private TeamIndex _teamIndex = TeamIndex.Monster;
        [NonSerialized] public readonly Loadout loadout = new Loadout();
        private GameObject bodyInstanceObject;

        public event Action<CharacterBody> onBodyStart;

        public Inventory inventory { get; private set; }
        public PlayerCharacterMasterController playerCharacterMasterController { get; private set; }
        public MinionOwnership minionOwnership { get; private set; }

        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set
            {
                _teamIndex = value;
                if (bodyInstanceObject)
                {
                    bodyInstanceObject.GetComponent<TeamComponent>().teamIndex = value;
                }
            }
        }

        private void Awake()
        {
            inventory = GetComponent<Inventory>();
            playerCharacterMasterController = GetComponent<PlayerCharacterMasterController>();
            minionOwnership = GetComponent<MinionOwnership>();
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void Start()
        {
            if (spawnOnStart && !bodyInstanceObject)
            {
                SpawnBody(transform.position, transform.rotation);
            }
        }

        public CharacterBody GetBody()
        {
            return bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;
        }

        public GameObject GetBodyObject()
        {
            return bodyInstanceObject ? bodyInstanceObject : null;
        }

        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            // Unlike the game's SpawnBody, which runs only on the server and logs an error when
            // the master already has a body, this stub checks neither NetworkServer.active nor
            // logs anything: it just returns null when a body exists or no prefab is set.
            if (bodyInstanceObject || !bodyPrefab)
            {
                return null;
            }
            bodyInstanceObject = Instantiate(bodyPrefab, position, rotation);
            CharacterBody body = bodyInstanceObject.GetComponent<CharacterBody>();
            body.masterObject = gameObject;
            TeamComponent team = bodyInstanceObject.GetComponent<TeamComponent>();
            if (team)
            {
                team.teamIndex = teamIndex;
            }
            // A player's body takes the loadout of the player's profile, without the variants still locked.
            NetworkUser user = playerCharacterMasterController ? playerCharacterMasterController.networkUser : null;
            UserProfile profile = user ? user.localUser?.userProfile : null;
            if (profile != null)
            {
                profile.loadout.Copy(loadout);
                loadout.EnforceUnlockables(profile);
            }
            body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
            NetworkServer.Spawn(bodyInstanceObject);
            if (playerCharacterMasterController)
            {
                body.SetBodyStateToPreferredInitialState();
            }
            return body;
        }

        public void OnBodyStart(CharacterBody body)
        {
            onBodyStart?.Invoke(body);
        }

        /// <summary>
        /// The game's GiveMoney runs only on the server; this stub has no such check and simply
        /// adds, so the uint wraps around on overflow.
        /// </summary>
        public void GiveMoney(uint amount)
        {
            money += amount;
        }
    }

    public class PlayerCharacterMasterController : NetworkBehaviour
    {
        private static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = instancesList.AsReadOnly();

        // Stand-in only: what the host says the player does this frame (move in world space, aim
        // direction, buttons held); PlayerCharacterMasterController pushes it into the body's input bank.
        [NonSerialized] public Vector3 standInMove;
        [NonSerialized] public Vector3 standInAim;
        [NonSerialized] public StandIn.Buttons standInButtons;

        public NetworkUser networkUser { get; set; }
        public CharacterMaster master { get; private set; }
        public CharacterBody body => master ? master.GetBody() : null;

        private void Awake()
        {
            master = GetComponent<CharacterMaster>();
        }

        private void OnEnable()
        {
            instancesList.Add(this);
        }

        private void OnDisable()
        {
            instancesList.Remove(this);
        }

        private void FixedUpdate()
        {
            CharacterBody current = body;
            InputBankTest bank = current ? current.inputBank : null;
            if (!bank)
            {
                return;
            }
            Vector3 move = standInMove;
            move.y = 0f;
            bank.moveVector = Vector3.ClampMagnitude(move, 1f);
            bank.aimDirection = standInAim != Vector3.zero ? standInAim
                : current.characterDirection ? current.characterDirection.forward : current.transform.forward;
            bank.skill1.PushState((standInButtons & StandIn.Buttons.Skill1) != 0);
            bank.skill2.PushState((standInButtons & StandIn.Buttons.Skill2) != 0);
            bank.skill3.PushState((standInButtons & StandIn.Buttons.Skill3) != 0);
            bank.skill4.PushState((standInButtons & StandIn.Buttons.Skill4) != 0);
            bank.jump.PushState((standInButtons & StandIn.Buttons.Jump) != 0);
            bank.sprint.PushState((standInButtons & StandIn.Buttons.Sprint) != 0);
            bank.interact.PushState((standInButtons & StandIn.Buttons.Interact) != 0);
            bank.activateEquipment.PushState((standInButtons & StandIn.Buttons.ActivateEquipment) != 0);
        }
    }

    public class Inventory : NetworkBehaviour
    {
        private readonly Dictionary<ItemIndex, int> itemStacks = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public event Action onInventoryChanged;

        public int GetItemCount(ItemIndex itemIndex)
        {
            return itemStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        public int GetItemCount(ItemDef itemDef)
        {
            return itemDef ? GetItemCount(itemDef.itemIndex) : 0;
        }

        public int GetItemCountEffective(ItemDef itemDef)
        {
            return GetItemCount(itemDef);
        }

        /// <summary>
        /// The game's GiveItem works only on the server and logs a warning when called on a client;
        /// this stub has no such check and changes the stacks wherever it is called.
        /// </summary>
        public void GiveItem(ItemIndex itemIndex, int count = 1)
        {
            if (itemIndex == ItemIndex.None || count <= 0)
            {
                return;
            }
            int now = GetItemCount(itemIndex) + count;
            itemStacks[itemIndex] = now;
            if (now == count)
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            onInventoryChanged?.Invoke();
        }

        public void GiveItem(ItemDef itemDef, int count = 1)
        {
            if (itemDef)
            {
                GiveItem(itemDef.itemIndex, count);
            }
        }
    }

    public class Loadout
    {
        public class BodyLoadoutManager
        {
            private readonly Dictionary<BodyIndex, uint[]> variants = new Dictionary<BodyIndex, uint[]>();
            private readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();

            public uint GetSkinIndex(BodyIndex bodyIndex) => skins.TryGetValue(bodyIndex, out uint skin) ? skin : 0u;

            public void SetSkinIndex(BodyIndex bodyIndex, uint skinIndex)
            {
                if (bodyIndex != BodyIndex.None) skins[bodyIndex] = skinIndex;
            }

            public uint GetSkillVariant(BodyIndex bodyIndex, int skillSlot)
            {
                return variants.TryGetValue(bodyIndex, out uint[] slots) && skillSlot >= 0 && skillSlot < slots.Length ? slots[skillSlot] : 0u;
            }

            public void SetSkillVariant(BodyIndex bodyIndex, int skillSlot, uint skillVariant)
            {
                if (bodyIndex == BodyIndex.None || skillSlot < 0)
                {
                    return;
                }
                variants.TryGetValue(bodyIndex, out uint[] slots);
                if (slots == null || slots.Length <= skillSlot)
                {
                    Array.Resize(ref slots, skillSlot + 1);
                    variants[bodyIndex] = slots;
                }
                slots[skillSlot] = skillVariant;
            }

            internal void EnforceUnlockables(UserProfile userProfile)
            {
                foreach (KeyValuePair<BodyIndex, uint[]> pair in variants)
                {
                    GameObject prefab = BodyCatalog.GetBodyPrefab(pair.Key);
                    GenericSkill[] skills = prefab ? prefab.GetComponents<GenericSkill>() : new GenericSkill[0];
                    for (int i = 0; i < pair.Value.Length && i < skills.Length; i++)
                    {
                        SkillFamily family = skills[i].skillFamily;
                        if (family && pair.Value[i] < family.variants.Length && !userProfile.HasUnlockable(family.variants[pair.Value[i]].unlockableDef))
                        {
                            pair.Value[i] = family.defaultVariantIndex;
                        }
                    }
                }
                foreach (BodyIndex body in new List<BodyIndex>(skins.Keys))
                {
                    SkinDef[] bodySkins = BodyCatalog.GetBodySkins(body);
                    if (skins[body] >= bodySkins.Length || !userProfile.HasUnlockable(bodySkins[skins[body]].unlockableDef)) skins[body] = 0u;
                }
            }

            internal void CopyTo(BodyLoadoutManager dest)
            {
                dest.variants.Clear();
                foreach (KeyValuePair<BodyIndex, uint[]> pair in variants)
                {
                    dest.variants[pair.Key] = (uint[])pair.Value.Clone();
                }
                dest.skins.Clear();
                foreach (KeyValuePair<BodyIndex, uint> pair in skins) dest.skins[pair.Key] = pair.Value;
            }
        }

        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();

        public void Copy(Loadout dest)
        {
            bodyLoadoutManager.CopyTo(dest.bodyLoadoutManager);
        }

        public void EnforceUnlockables(UserProfile userProfile)
        {
            bodyLoadoutManager.EnforceUnlockables(userProfile);
        }
    }
}
