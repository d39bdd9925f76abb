// Stand-in for the game's application, run and stage objects (the game can't be had here): RoR2Application
// loads the content when it starts and then fires onLoad; Run keeps the seed, difficulty, stopwatch and
// difficulty coefficient and raises the run events; Stage raises the stage events and lays a flat ground.
using System;
using System.Collections.Generic;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Content loads in a single step inside Start, so loadFinished is set and onLoad fires on the
    /// first frame; the game loads its content over several frames behind a loading screen.
    /// </summary>
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance { get; private set; }
        public static bool loadFinished { get; private set; }

        public static Action onLoad;
        public static event Action onUpdate;
        public static event Action onFixedUpdate;
        public static event Action onLateUpdate;

        private void Awake()
        {
            instance = this;
            if (!GetComponent<Console>()) gameObject.AddComponent<Console>();
        }

        private void Start()
        {
            ContentManager.LoadContentPacks();
            AchievementManager.Init();
            loadFinished = true;
            onLoad?.Invoke();
        }

        private void FixedUpdate() => onFixedUpdate?.Invoke();

        private void Update()
        {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) user.RebuildControlChain();
            onUpdate?.Invoke();
        }

        private void LateUpdate() => onLateUpdate?.Invoke();

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }

    public class RuleBook
    {
        internal DifficultyIndex difficultyIndex = DifficultyIndex.Normal;

        public DifficultyIndex FindDifficulty() => difficultyIndex;
    }

    public class Run : NetworkBehaviour
    {
        public struct RunStopwatch
        {
            public float offsetFromFixedTime;
            public bool isPaused;
        }

        public static Run instance { get; private set; }

        public static event Action<Run> onRunStartGlobal;
        public static event Action<Run> onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public static event Action<Run, RunReport> onClientGameOverGlobal;

        public RuleBook ruleBook = new RuleBook();
        public ulong seed;
        public Xoroshiro128Plus runRNG, nextStageRng, stageRngGenerator, stageRng, bossRewardRng, treasureRng, spawnRng;
        public int stageClearCount;
        public float fixedTime;
        public RunStopwatch runStopwatch;
        public float difficultyCoefficient = 1f;
        public float compensatedDifficultyCoefficient = 1f;
        public float ambientLevel;
        public int ambientLevelFloor = 1;
        public bool isGameOverServer { get; private set; }
        internal readonly Dictionary<CharacterMaster, BodyIndex> originalBodies = new Dictionary<CharacterMaster, BodyIndex>();

        public DifficultyIndex selectedDifficulty { get => ruleBook.difficultyIndex; set => ruleBook.difficultyIndex = value; }
        public int participatingPlayerCount => PlayerCharacterMasterController.instances.Count;

        public int livingPlayerCount
        {
            get
            {
                int count = 0;
                foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
                {
                    CharacterBody body = player.master ? player.master.GetBody() : null;
                    if (body && body.healthComponent && body.healthComponent.alive) count++;
                }
                return count;
            }
        }

        private void OnEnable() => instance = this;

        private void Start()
        {
            if (seed == 0) seed = (ulong)DateTime.Now.Ticks;
            runRNG = new Xoroshiro128Plus(seed);
            nextStageRng = new Xoroshiro128Plus(runRNG.nextUlong);
            stageRngGenerator = new Xoroshiro128Plus(runRNG.nextUlong);
            BeginStageRng();
            CharacterBody.onBodyStartGlobal += RecordOriginalBody;
            onRunStartGlobal?.Invoke(this);
        }

        internal void BeginStageRng()
        {
            stageRng = new Xoroshiro128Plus(stageRngGenerator.nextUlong);
            bossRewardRng = new Xoroshiro128Plus(stageRng.nextUlong);
            treasureRng = new Xoroshiro128Plus(stageRng.nextUlong);
            spawnRng = new Xoroshiro128Plus(stageRng.nextUlong);
        }

        private void RecordOriginalBody(CharacterBody body)
        {
            if (body.master && !originalBodies.ContainsKey(body.master)) originalBodies[body.master] = body.bodyIndex;
        }

        private void FixedUpdate()
        {
            fixedTime += Time.fixedDeltaTime;
            if (runStopwatch.isPaused) runStopwatch.offsetFromFixedTime += Time.fixedDeltaTime;
            RecalculateDifficultyCoefficent();
        }

        public float GetRunStopwatch() => fixedTime - runStopwatch.offsetFromFixedTime;

        // The game's scaling: linear in the minutes played, by difficulty and player count, times 1.15 per stage cleared.
        public void RecalculateDifficultyCoefficent()
        {
            DifficultyDef difficultyDef = DifficultyCatalog.GetDifficultyDef(selectedDifficulty);
            float scaling = difficultyDef != null ? difficultyDef.scalingValue : 1f;
            int players = Mathf.Max(1, participatingPlayerCount);
            float minutes = GetRunStopwatch() / 60f;
            float baseValue = 0.7f + 0.3f * players;
            float perMinute = 0.0506f * scaling * Mathf.Pow(players, 0.2f);
            float stageFactor = Mathf.Pow(1.15f, stageClearCount);
            compensatedDifficultyCoefficient = (baseValue + perMinute * Mathf.Floor(minutes)) * stageFactor;
            difficultyCoefficient = compensatedDifficultyCoefficient;
            float smooth = (baseValue + perMinute * minutes) * stageFactor;
            ambientLevel = Mathf.Min((smooth - baseValue) / 0.33f + 1f, 9999f);
            ambientLevelFloor = Mathf.Max(ambientLevelFloor, Mathf.FloorToInt(ambientLevel));
        }

        // Ends the stage (onServerStageComplete) and begins the next one.
        public void AdvanceStage(SceneDef nextScene)
        {
            Stage current = Stage.instance;
            if (current)
            {
                current.CompleteServer();
                Destroy(current.gameObject);
            }
            stageClearCount++;
            BeginStageRng();
            new GameObject("Stage").AddComponent<Stage>().sceneDef = nextScene;
        }

        /// <summary>
        /// The client event fires right after the server event, in the same call and with the
        /// report built here; the game sends the report to clients over the network first.
        /// </summary>
        public void BeginGameOver(GameEndingDef gameEndingDef)
        {
            if (isGameOverServer) return;
            isGameOverServer = true;
            RunReport report = RunReport.Generate(this, gameEndingDef);
            onServerGameOver?.Invoke(this, gameEndingDef);
            onClientGameOverGlobal?.Invoke(this, report);
        }

        private void OnDestroy()
        {
            CharacterBody.onBodyStartGlobal -= RecordOriginalBody;
            onRunDestroyGlobal?.Invoke(this);
            if (instance == this) instance = null;
        }
    }

    public class RunReport
    {
        public class PlayerInfo
        {
            public NetworkUser networkUser;
            public LocalUser localUser;
            public CharacterMaster master;
            public string name;
            public BodyIndex bodyIndex = BodyIndex.None;
            public BodyIndex originalBodyIndex = BodyIndex.None;
        }

        public GameEndingDef gameEnding;
        public RuleBook ruleBook;
        public ulong seed;
        public float runStopwatchValue;
        public PlayerInfo[] playerInfos = new PlayerInfo[0];

        public static RunReport Generate(Run run, GameEndingDef gameEnding)
        {
            List<PlayerInfo> infos = new List<PlayerInfo>();
            foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances)
            {
                CharacterMaster master = player.master;
                if (!master) continue;
                NetworkUser networkUser = player.networkUser;
                CharacterBody body = master.GetBody();
                BodyIndex bodyIndex = body ? body.bodyIndex : BodyCatalog.FindBodyIndex(master.bodyPrefab);
                infos.Add(new PlayerInfo
                {
                    networkUser = networkUser,
                    localUser = networkUser ? networkUser.localUser : null,
                    master = master,
                    name = networkUser ? networkUser.userName : master.name,
                    bodyIndex = bodyIndex,
                    originalBodyIndex = run.originalBodies.TryGetValue(master, out BodyIndex original) ? original : bodyIndex
                });
            }
            return new RunReport
            {
                gameEnding = gameEnding,
                ruleBook = new RuleBook { difficultyIndex = run.selectedDifficulty },
                seed = run.seed,
                runStopwatchValue = run.GetRunStopwatch(),
                playerInfos = infos.ToArray()
            };
        }

        public PlayerInfo FindPlayerInfo(LocalUser localUser) => localUser == null ? null : Array.Find(playerInfos, p => p.localUser == localUser);
    }

    public class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }

        public static event Action<Stage> onStageStartGlobal;
        public static event Action<Stage> onServerStageBegin;
        public static event Action<Stage> onServerStageComplete;

        public SceneDef sceneDef;
        public float entryTime;
        public bool completed { get; private set; }

        // The stand-in stage's world: a flat ground whose top is at y = 0.
        private void Awake()
        {
            GameObject ground = new GameObject("Ground");
            ground.layer = LayerIndex.world.intVal;
            ground.transform.SetParent(transform, false);
            ground.transform.position = new Vector3(0f, -5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(2000f, 10f, 2000f);
        }

        private void OnEnable() => instance = this;

        private void Start()
        {
            entryTime = Run.instance ? Run.instance.fixedTime : 0f;
            SceneCatalog.mostRecentSceneDef = sceneDef;
            onStageStartGlobal?.Invoke(this);
            if (NetworkServer.active) onServerStageBegin?.Invoke(this);
        }

        public void CompleteServer()
        {
            if (completed) return;
            completed = true;
            onServerStageComplete?.Invoke(this);
        }

        private void OnDisable()
        {
            if (instance == this) instance = null;
        }
    }

    public static class PauseManager
    {
        public static GameObject pauseScreenInstance;

        public static bool PauseScreenIsOpen() => pauseScreenInstance;
    }

    public static class FadeToBlackManager
    {
        public static int fadeCount;
        private static float alpha;
    }
}
