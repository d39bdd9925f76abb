// Stand-in only: the host's part, which the real game and BepInEx do themselves. It loads the plug-ins
// as BepInEx does and lets the game load its content, starts a run on a flat stand-in stage, spawns the
// local player's survivor from its SurvivorDef with a chosen loadout and the HUD, and a few monsters,
// feeds the player's inputs, items and console lines frame by frame and keeps the record (StandIn.Report).
// The example and the tests both go through it.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Host
    {
        // The seconds a script step lets pass after a press.
        public const float gap = 0.5f;

        public static LocalUser user { get; private set; }
        public static CharacterMaster player { get; private set; }
        public static PlayerCharacterMasterController controller => player ? player.playerCharacterMasterController : null;
        public static RoR2.UI.HUD hud { get; private set; }

        // Once a process, as the game starts once: the plug-ins of the given assemblies, then the content.
        public static void Boot(params Assembly[] plugins)
        {
            if (RoR2Application.loadFinished) return;
            Chainloader.Start(plugins);
            LocalUserManager.AddUser(new Rewired.Player(), new UserProfile());
            user = LocalUserManager.GetFirstLocalUser();
            GameObject application = new GameObject("RoR2Application");
            Object.DontDestroyOnLoad(application);
            application.AddComponent<RoR2Application>();
            Engine.Step();
        }

        // A new run on the stand-in stage: its flat ground, and a wall standing along z at x = 6.
        public static Run StartRun(DifficultyIndex difficulty = DifficultyIndex.Normal)
        {
            Engine.LoadScene();
            UnityEngine.Random.InitState(0);
            Report.Clear();
            player = null;
            Run run = new GameObject("Run").AddComponent<Run>();
            run.selectedDifficulty = difficulty;
            run.seed = 1;
            Stage stage = new GameObject("Stage").AddComponent<Stage>();
            GameObject wall = new GameObject("Wall") { layer = LayerIndex.world.intVal };
            wall.transform.SetParent(stage.transform, false);
            wall.transform.position = new Vector3(6.5f, 15f, 0f);
            wall.AddComponent<BoxCollider>().size = new Vector3(1f, 30f, 80f);
            Engine.Step();
            return run;
        }

        // The local player's survivor standing at the point, the body of the SurvivorDef, with the named skill variants picked in
        // the profile's loadout as the lobby does, the default elsewhere (a locked one falls back when the body spawns).
        public static CharacterBody SpawnPlayer(string bodyName, Vector3 at, params string[] variants)
        {
            SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.bodyPrefab && s.bodyPrefab.name == bodyName);
            BodyIndex bodyIndex = BodyCatalog.FindBodyIndex(bodyName);
            GenericSkill[] slots = survivor.bodyPrefab.GetComponents<GenericSkill>();
            for (int slot = 0; slot < slots.Length; slot++)
                user.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, slot, slots[slot].skillFamily.defaultVariantIndex);
            // A variant may name one of the body's skins.
            SkinDef[] skins = BodyCatalog.GetBodySkins(bodyIndex);
            user.userProfile.loadout.bodyLoadoutManager.SetSkinIndex(bodyIndex, (uint)Math.Max(0, Array.FindLastIndex(skins, s => s && variants.Contains(s.name))));
            foreach (string variant in variants)
                for (int slot = 0; slot < slots.Length; slot++)
                {
                    int index = Array.FindIndex(slots[slot].skillFamily.variants, v => v.skillDef && v.skillDef.skillName == variant);
                    if (index >= 0) user.userProfile.loadout.bodyLoadoutManager.SetSkillVariant(bodyIndex, slot, (uint)index);
                }
            GameObject masterObject = Object.Instantiate(BaseGame.GetPrefab("CommandoMaster"));
            player = masterObject.GetComponent<CharacterMaster>();
            player.bodyPrefab = survivor.bodyPrefab;
            player.teamIndex = TeamIndex.Player;
            NetworkUser networkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            networkUser.localUser = user;
            networkUser.masterObject = masterObject;
            user.currentNetworkUser = networkUser;
            controller.networkUser = networkUser;
            CharacterBody body = Stand(player.SpawnBody(at, Quaternion.identity), at);
            // as the camera rig does for its local user: the game's HUD, its Awake running the plug-ins' hooks
            if (hud) Object.DestroyImmediate(hud.gameObject);
            hud = new GameObject("HUDSimple").AddComponent<RoR2.UI.HUD>();
            hud.localUserViewer = user;
            hud.targetMaster = player;
            return body;
        }

        // A monster of the named body standing at the point on the monster team, facing the origin; with ai its master's BaseAI drives it.
        public static CharacterBody SpawnMonster(string bodyName, Vector3 at, bool ai = false)
        {
            GameObject masterObject = Object.Instantiate(BaseGame.GetPrefab("CommandoMonsterMaster"));
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName);
            master.teamIndex = TeamIndex.Monster;
            if (!ai) Object.DestroyImmediate(masterObject.GetComponent<RoR2.CharacterAI.BaseAI>());
            Vector3 back = -at;
            back.y = 0f;
            return Stand(master.SpawnBody(at, back.sqrMagnitude > 0.01f ? Quaternion.LookRotation(back) : Quaternion.identity), at);
        }

        // Bodies are placed by their feet.
        private static CharacterBody Stand(CharacterBody spawned, Vector3 feet)
        {
            TeleportHelper.TeleportBody(spawned, feet);
            return spawned;
        }

        // Steps through a script of inputs, one token a step:
        //   primary | secondary | utility | special | jump | sprint   pressed, then gap seconds pass
        //   key:K          the keyboard key K (a KeyCode name, e.g. key:X) pressed, then gap seconds pass
        //   hold:BUTTON:S  a button held for S seconds     wait[:S]   S seconds pass (1 by default)
        //   move:X,Z       the stick, in world space       aim:X,Y,Z  the aim direction
        //   give:ITEM[:N]  N (1 by default) of the item named into the survivor's inventory, as a pickup does
        //   console:LINE   the line typed into the game's console
        // A token it can't read throws an ArgumentException naming it, before that step runs.
        public static void Play(params string[] script)
        {
            foreach (string token in script)
            {
                string[] parts = token.Split(':');
                string Part(int i) => i < parts.Length ? parts[i] : throw new ArgumentException("input " + token + " lacks a part");
                switch (parts[0])
                {
                    case "wait": Engine.Run(parts.Length > 1 ? Number(parts[1]) : 1f); break;
                    case "move": controller.standInMove = Vector(Part(1)); break;
                    case "aim": controller.standInAim = Vector(Part(1)).normalized; break;
                    case "hold": Hold(Button(Part(1)), Number(Part(2))); break;
                    case "key":
                        if (!Enum.TryParse(Part(1), out KeyCode key)) throw new ArgumentException("no such key: " + parts[1]);
                        Press(key);
                        Engine.Run(gap);
                        break;
                    case "give":
                        string itemName = Part(1);
                        ItemDef item = ItemCatalog.allItemDefs.FirstOrDefault(d => d.name == itemName) ?? throw new ArgumentException("no such item: " + itemName);
                        player.inventory.GiveItem(item, parts.Length > 2 ? (int)Number(parts[2]) : 1);
                        break;
                    case "console": RoR2.Console.instance.SubmitCmd(user.currentNetworkUser, token.Substring("console:".Length)); break;
                    default: Hold(Button(parts[0]), 0f); Engine.Run(gap); break;
                }
            }
        }

        // Holds buttons for that many seconds (at least one frame) and lets them go.
        public static void Hold(Buttons button, float seconds)
        {
            controller.standInButtons |= button;
            Engine.Step(Mathf.Max(1, Mathf.RoundToInt(seconds / Time.fixedDeltaTime)));
            controller.standInButtons &= ~button;
        }

        // A keyboard key down for one frame.
        public static void Press(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step();
            Input.SetKey(key, false);
        }

        public static Buttons Button(string key)
        {
            switch (key)
            {
                case "primary": return Buttons.Skill1;
                case "secondary": return Buttons.Skill2;
                case "utility": return Buttons.Skill3;
                case "special": return Buttons.Skill4;
                case "jump": return Buttons.Jump;
                case "sprint": return Buttons.Sprint;
                default: throw new ArgumentException("no such input: " + key);
            }
        }

        private static float Number(string text) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) ? number : throw new ArgumentException("not a number: " + text);

        private static Vector3 Vector(string text)
        {
            float[] v = text.Split(',').Select(Number).ToArray();
            if (v.Length != 2 && v.Length != 3) throw new ArgumentException("not a vector: " + text);
            return v.Length == 2 ? new Vector3(v[0], 0f, v[1]) : new Vector3(v[0], v[1], v[2]);
        }
    }
}
