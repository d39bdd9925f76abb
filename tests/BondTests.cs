using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EntityStates;
using KizunaMod;
using KizunaMod.Bonds;
using NarutoSixPathsMod.Ogi;
using NarutoSixPathsMod.Survivors.NarutoSixPaths;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Bonds;
using NarutoSixPathsMod.Survivors.NarutoSixPaths.Components;
using R2API;
using RoR2;
using StandIn;
using UnityEngine;
using Xunit;

namespace NarutoSixPathsMod.Tests
{
    // KizunaMod's bonds, signals, entrance and valley, with a partner registered here as the partner's mod would register it.
    public class BondTests
    {
        // The partner: a base-game body cloned under a partner's name, with a part in every bond, an entrance and a mark.
        public class PartnerPart : KizunaPart { }

        /// <summary>
        /// Waits for a shared entrance when one is awaited for this body, and otherwise hands over
        /// to the main state on its first FixedUpdate.
        /// </summary>
        public class PartnerIntro : BaseState
        {
            private bool together, seen;

            public override void OnEnter()
            {
                base.OnEnter();
                together = KizunaEntrance.Awaited(characterBody);
                if (together) KizunaEntrance.Ready(characterBody);
            }

            public override void FixedUpdate()
            {
                base.FixedUpdate();
                // Scene's result is read as a bool here, meaning the entrance scene is playing.
                bool playing = KizunaEntrance.Scene(characterBody);
                // Since && binds tighter than ||, the state leaves when there is no shared
                // entrance, or once a scene already seen playing has stopped. seen is updated only
                // after this check, so the state can't leave before the scene starts.
                if (!together || seen && !playing) outer.SetNextStateToMain();
                seen |= playing;
            }
        }

        /// <summary>
        /// Empty hooks, so the partner shows nothing of its own during an entrance.
        /// </summary>
        private class PartnerActor : KizunaEntranceActor
        {
            public override void Begin() { }
            public override void Tick(float time) { }
            public override void End() { }
        }

        private const string Sasuke = "SasukeMangekyouBody";
        private static GameObject sasuke;
        /// <summary>
        /// Bodies the SasukeMangekyou.Marked check accepts; only the genjutsu test fills it.
        /// </summary>
        private static readonly HashSet<CharacterBody> marked = new HashSet<CharacterBody>();
        /// <summary>
        /// Each of Naruto's signals caught by the handlers from Register, stored under the name
        /// without its NarutoSixPaths. prefix.
        /// </summary>
        private static readonly List<(string name, Kizuna.Signal signal)> raised = new List<(string, Kizuna.Signal)>();

        // Each bond and the cue its FinalStrike lands on.
        private static readonly Dictionary<string, string> bonds = new Dictionary<string, string>
        {
            ["IndraAshura"] = "burst", ["NineBeasts"] = "impact", ["KuramaKumite"] = "slam", ["WindAndFire"] = "burst",
            ["Eclipse"] = "burst", ["YinYang"] = "burst", ["TruthReflected"] = "slam", ["TruthCleaver"] = "impact",
        };

        private static void Register()
        {
            Game.Boot();
            if (sasuke) return;
            sasuke = BodyCatalog.FindBodyPrefab("BeetleBody").InstantiateClone(Sasuke);
            // The clone's Body machine starts in PartnerIntro, so every spawned partner takes part
            // in entrances.
            EntityStateMachine.FindByCustomName(sasuke, "Body").initialStateType = new SerializableEntityStateType(typeof(PartnerIntro));
            // The predicate accepts any body.
            Kizuna.RegisterCharacter(Sasuke, body => true, null);
            foreach (string bond in bonds.Keys) Kizuna.RegisterPart<PartnerPart>(bond, Sasuke);
            KizunaEntrance.Register(Sasuke, typeof(PartnerIntro), () => new PartnerActor());
            Kizuna.RegisterCheck("SasukeMangekyou.Marked", marked.Contains);
            foreach (string name in new[] { "OrbStruck", "ShurikenHit", "Volley", "OrbLanded", "Barrage", "Ogi" })
                Kizuna.On("NarutoSixPaths." + name, signal => raised.Add((name, signal)));
        }

        private static CharacterBody Partner(Vector3 at)
        {
            // The master's BaseAI is destroyed, so the partner only acts through the signals the
            // tests raise.
            CharacterMaster master = Object.Instantiate(BaseGame.GetPrefab("CommandoMonsterMaster")).GetComponent<CharacterMaster>();
            Object.DestroyImmediate(master.GetComponent<RoR2.CharacterAI.BaseAI>());
            master.bodyPrefab = sasuke;
            master.teamIndex = TeamIndex.Player;
            CharacterBody body = master.SpawnBody(at, Quaternion.identity);
            // Teleported as well as spawned at the point, so distance checks measure from exactly
            // this point.
            TeleportHelper.TeleportBody(body, at);
            return body;
        }

        private static CharacterBody Enemy(string name, Vector3 at)
        {
            CharacterBody enemy = Host.SpawnMonster(name, at);
            // A maximum health of 1e5 keeps the enemy alive through every hit in these tests;
            // RecalculateStats applies it.
            enemy.baseMaxHealth = 1e5f;
            enemy.RecalculateStats();
            return enemy;
        }

        private static void Raise(string name, CharacterBody source, CharacterBody other = null, Vector3 point = default) =>
            Kizuna.Raise(name, new Kizuna.Signal { source = source, other = other, point = point });

        /// <summary>
        /// Throws when no entry matches, which fails the test.
        /// </summary>
        private static Report.Entry First(string kind, string text) => Report.entries.First(e => e.kind == kind && e.text == text);

        /// <summary>
        /// Matches on text alone, of any kind.
        /// </summary>
        private static float[] Times(string text) => Report.entries.Where(e => e.text == text).Select(e => e.time).ToArray();

        private static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.05f, expected + 0.05f);

        /// <summary>
        /// Takes the number after the first ": ", e.g. "X -&gt; GolemBody: 37.5" gives 37.5.
        /// </summary>
        private static float Value(Report.Entry hit) => float.Parse(hit.text.Split(": ")[1], CultureInfo.InvariantCulture);

        [Fact]
        public void EveryBondPlaysNarutosPartWithAPartnerAndStrikesTheMark()
        {
            Register();
            var fired = new List<string>();
            // The loop only counts the rounds; the bond is the one the game picks, read from the
            // first kizuna entry ending " on GolemBody".
            foreach (string _ in bonds.Keys)
            {
                CharacterBody naruto = Game.Naruto();
                Partner(new Vector3(-4f, 0f, 0f));
                CharacterBody golem = Enemy("GolemBody", new Vector3(0f, 0f, 15f));
                Engine.Run(1f);
                Assert.Empty(Report.Of("kizuna"));   // Naruto isn't charged yet
                naruto.AddBuff(NarutoBuffs.ashuraBuff);
                Engine.Run(7f);

                Report.Entry start = Report.entries.First(e => e.kind == "kizuna" && e.text.EndsWith(" on GolemBody"));
                string bond = start.text.Split(':')[0];
                KizunaCombo combo = KizunaBonds.combos[bond];
                fired.Add(bond);
                // Naruto's Body machine must have gone only through the bond's Naruto state and
                // back to main.
                Assert.Equal(new[] { bond + "Naruto", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
                Assert.Contains("PartnerPart", Game.States(Sasuke, "Body"));
                Near(start.time + combo.duration, First("state", Game.Body + "/Body: NarutoSixPathsMain").time);

                Report.Entry[] hits = Report.entries.Where(e => e.kind == "damage" && e.text.StartsWith(Game.Body + " -> GolemBody")).ToArray();
                // Armor scales damage by 100/(100+armor): a combo damage of 5 and body damage of
                // 12 against armor 20 give 5*12*100/120 = 50.
                float final = combo.damage * naruto.damage * 100f / (100f + golem.armor);
                Assert.True(hits.Length > 1, bond);
                Assert.Contains(Value(hits.Last()), new[] { final, 2f * final });
                // combo[cue] is the cue's offset from the bond's start, so the last hit must land
                // on the cue listed in bonds.
                Near(start.time + combo[bonds[bond]], hits.Last().time);
            }
            // Comparing the sorted lists shows that all eight bonds fired, each exactly once.
            Assert.Equal(bonds.Keys.OrderBy(b => b), fired.OrderBy(b => b));
        }

        [Fact]
        public void PartnerSignalsFeedNarutosOrbsChakraAndGaugeWithinRangeAndThrottle()
        {
            Register();
            CharacterBody naruto = Game.Naruto();
            CharacterBody partner = Partner(new Vector3(-35f, 0f, 0f));
            CharacterBody golem = Enemy("GolemBody", new Vector3(0f, 0f, 12f));
            Engine.Step();
            int Orbs() => naruto.GetBuffCount(NarutoBuffs.orbBuff);
            float Gauge() => OgiGauge.Of(naruto).value;

            Raise("SasukeRinnegan.SusanooBlow", partner);
            // The first CloneGone, at z 70, gives 1 chakra; the second, at z 50, brings the total
            // to 3.
            Raise("NarutoShippuden.CloneGone", partner, point: new Vector3(0f, 0f, 70f));
            Assert.Equal(1, Gudodama.Chakra(naruto));
            Raise("NarutoShippuden.CloneGone", partner, point: new Vector3(0f, 0f, 50f));
            Assert.Equal(3, Gudodama.Chakra(naruto));

            // By these asserts, the first KumiteHit gives no orb and the second gives one.
            Raise("NarutoSage.KumiteHit", partner, golem);
            Assert.Equal(0, Orbs());
            Raise("NarutoSage.KumiteHit", partner, golem);
            Assert.Equal(1, Orbs());
            // 35 m off: out of the swallows' reach (30), within the Ogi's (40)
            Raise("Haku.Swallows", partner);
            Raise("SasukeRinnegan.Ogi", partner);
            Assert.Equal(1, Orbs());
            // From 35 m the Ogi still adds 50 to the gauge; the swallows add no orb.
            Assert.Equal(50f, Gauge());
            TeleportHelper.TeleportBody(partner, new Vector3(-4f, 0f, 0f));
            Raise("Haku.Swallows", partner);
            Raise("SasukeRinnegan.Ogi", partner);
            Assert.Equal(2, Orbs());
            Assert.Equal(100f, Gauge());

            // a finisher calls a volley at most every 0.5 s, an arrival every 1 s
            raised.Clear();
            // By the asserts, the two finishers at one instant raise a single Volley and the first
            // arrival adds none. A third finisher 0.6 s after the first and a second arrival 1.7 s
            // after the first bring the count to 3.
            Raise("SasukeShippuden.FinisherHit", partner, golem);
            Raise("SasukeShippuden.FinisherHit", partner, golem);
            Engine.Run(0.6f);
            Raise("Minato.Arrived", partner, golem);
            Assert.Single(raised, r => r.name == "Volley");
            Raise("SasukeShippuden.FinisherHit", partner, golem);
            Engine.Run(1.1f);
            Raise("Minato.Arrived", partner, golem);
            Assert.Equal(3, raised.Count(r => r.name == "Volley"));
            Engine.Run(1f);
            // The volleys end in a hit from Naruto on the golem.
            Assert.Contains(Game.Body + " -> GolemBody", Report.Of("damage").Select(t => t.Split(": ")[0]));
        }

        [Fact]
        public void NarutoRaisesHisSignalsForPartners()
        {
            Register();
            CharacterBody naruto = Game.Naruto();
            CharacterBody partner = Partner(new Vector3(-4f, 0f, 0f));
            Enemy("GolemBody", new Vector3(0f, 0f, 10f));
            // Two Ogi signals from within reach, each worth 50 in the test above, fill Naruto's
            // gauge before the key:X script is played.
            Raise("SasukeRinnegan.Ogi", partner);
            Raise("SasukeRinnegan.Ogi", partner);
            raised.Clear();
            // Plays a script, asserts that every signal caught came from Naruto, and returns their
            // distinct names sorted; raised is cleared for the next call.
            string[] Raised(params string[] script)
            {
                Host.Play(script);
                Assert.All(raised, r => Assert.Equal(naruto, r.signal.source));
                string[] names = raised.Select(r => r.name).Distinct().OrderBy(n => n).ToArray();
                raised.Clear();
                return names;
            }
            // A secondary followed by 2 s must raise exactly these four signals, listed
            // alphabetically.
            Assert.Equal(new[] { "OrbLanded", "OrbStruck", "ShurikenHit", "Volley" }, Raised("secondary", "wait:2"));
            Assert.Contains("Barrage", Raised("special", "wait:3"));
            Assert.Contains("Ogi", Raised("key:X", "wait:2"));
        }

        [Fact]
        public void GenjutsuStunsAnEnemyMarkedBySasukeOncePerEightSeconds()
        {
            Register();
            Game.Naruto();
            CharacterBody partner = Partner(new Vector3(-4f, 0f, 0f));
            CharacterBody lemurian = Enemy("LemurianBody", new Vector3(0f, 0f, 12f));
            CharacterBody golem = Enemy("GolemBody", new Vector3(-14f, 0f, 12f));
            CharacterBody beetle = Enemy("BeetleBody", new Vector3(-7f, 0f, 24f));
            golem.GetComponent<SetStateOnHurt>().canBeStunned = false;
            marked.Clear();
            // The beetle is left unmarked, so it should take damage without being stunned.
            marked.UnionWith(new[] { lemurian, golem });
            // orb volleys called on each in turn, then on the Lemurian again within and past 8 s
            foreach (CharacterBody enemy in new[] { lemurian, golem, beetle, lemurian })
            {
                Raise("SasukeShippuden.FinisherHit", partner, enemy);
                Engine.Run(1f);
            }
            // Finishers fall at 0, 1, 2 and 3 s; after this wait the last one falls 8.5 s after
            // the first. The Lemurian's second finisher, at 3 s, lies within the eight seconds, so
            // only the first and last should stun.
            Engine.Run(4.5f);
            Raise("SasukeShippuden.FinisherHit", partner, lemurian);
            Engine.Run(2f);

            float[] stuns = Times("LemurianBody/Body: StunState");
            Assert.Equal(2, stuns.Length);
            Assert.True(stuns[1] - stuns[0] >= 8f);
            // The stun lasts 1.5 s before the Lemurian returns to its main state.
            Near(stuns[0] + 1.5f, Times("LemurianBody/Body: GenericCharacterMain").First(t => t > stuns[0]));
            // The golem can't be stunned and shows a single bdEntangle entry instead.
            Assert.Single(Times("GolemBody: bdEntangle x1"));
            Assert.Contains(Game.Body + " -> BeetleBody", Report.Of("damage").Select(t => t.Split(": ")[0]));
            Assert.Empty(Times("GolemBody/Body: StunState").Concat(Times("BeetleBody/Body: StunState")));
        }

        [Fact]
        public void NarutoPlaysHisPartOfASharedEntranceElseHisSoloIntro()
        {
            Register();
            Host.StartRun();
            // The partner is spawned before Naruto, so his PartnerIntro awaits the shared entrance
            // Naruto starts.
            Partner(new Vector3(-4f, 0f, 0f));
            CharacterBody naruto = Host.SpawnPlayer(Game.Body, Vector3.zero);
            CharacterModel model = naruto.modelLocator.modelTransform.GetComponent<CharacterModel>();
            Engine.Run(1f);
            // Single: exactly one entrance is started.
            float start = Report.entries.Single(e => e.kind == "kizuna" && e.text.StartsWith("entrance:")).time;
            float length = KizunaEntrance.Scene(naruto).length;
            Assert.Equal(1, model.invisibilityCount);   // his actor keeps him hidden until the change
            Engine.Run(length);
            float[] awaken = Times("NarutoSixPathsAwaken");   // the change, then the clash
            Assert.Equal(2, awaken.Length);
            // The entrance's cues are offsets from its start: the change at WalkThrough, the clash
            // at At, and the arm swing sound at Punch.
            Near(start + NarutoClips.WalkThrough, awaken[0]);
            Near(start + NarutoClips.At, awaken[1]);
            Near(start + NarutoClips.Punch, Times(NarutoSounds.armSwing).Single());
            Assert.Equal(0, model.invisibilityCount);
            Assert.Equal(new[] { "NarutoIntro", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
            Near(start + length, Times(Game.Body + "/Body: NarutoSixPathsMain").Single());

            // No partner is spawned this time; the check below relies on this StartRun leaving no
            // earlier entrance entry in Report.
            Host.StartRun();
            Host.SpawnPlayer(Game.Body, Vector3.zero);
            Engine.Run(7f);
            Assert.DoesNotContain(Report.Of("kizuna"), t => t.StartsWith("entrance:"));
            Assert.Contains("NarutoSixPathsHitSpark", Report.Of("effect"));   // the solo show's fist bump
            Assert.Equal(new[] { "NarutoIntro", "NarutoSixPathsMain" }, Game.States(Game.Body, "Body"));
        }

        [Fact]
        public void TheValleyShowsNarutoWithTheShurikenInHisPalm()
        {
            Register();
            Host.StartRun();
            KizunaValley.Play(new Vector3(0f, 0f, 10f), "SixPaths");
            Engine.Run(1.5f);
            // Single: exactly one PalmL transform exists in the scene.
            Transform palm = Object.FindObjectsOfType<Transform>().Single(t => t.name == "PalmL");
            Assert.Equal(NarutoAssets.shurikenHandPrefab.name + "(Clone)", palm.GetChild(0).name);
            Transform model = palm;
            while (model.parent) model = model.parent;
            Assert.NotNull(model.GetComponent<CharacterModel>());
            // The valley's model root must have a CharacterModel but no ModelTilt.
            Assert.Null(model.GetComponent<ModelTilt>());
            Engine.Run(2f);
            // Two seconds later the shuriken has left the palm.
            Assert.Equal(0, palm.childCount);
            Assert.Equal(new[] { NarutoSounds.rasenganForm, NarutoSounds.shurikenGrind, "NarutoSixPathsShurikenBlast" },
                Report.entries.Where(e => e.kind == "sound" || e.kind == "effect" && e.text.Contains("Shuriken")).Select(e => e.text).Take(3));
            Engine.Run(2f);
            // A destroyed Unity object tests false, so by now the palm and its model are gone.
            Assert.False(palm);
        }
    }
}
