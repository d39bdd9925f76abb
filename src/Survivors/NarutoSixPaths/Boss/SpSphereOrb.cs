/*
 * builds two breakable prefabs from the Vagrant's tracking bomb at load and spawns them on the
 * server around the boss. Spawn sets the owner, center, index and team, puts the orb on the
 * network, and only then fills its health to the life it is given. Each fixed step, FixedUpdate
 * moves a circling orb along Place, keeps a core on its center, and destroys either one once its
 * owner is gone or dead. A killing hit breaks it and calls onBroken, while Dismiss removes it with
 * no callback. The broken flag lets only the first of the two run.
 */
using EntityStates;
using HG;
using KizunaMod;
using NarutoSixPathsMod.Modules;
using R2API;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // a breakable orb around the boss: it circles a center (or stays on it), dies with its owner, and reports
    // when it is broken. It is built on the Vagrant's tracking bomb with everything that explodes or seeks removed.
    public class SpSphereOrb : MonoBehaviour, IOnTakeDamageServerReceiver
    {
        // the circling orbs
        public static GameObject prefab;

        // the bigger core that holds its place at the center
        public static GameObject corePrefab;

        /// <summary>
        /// set by Spawn; the radius default of 6 is replaced there too.
        /// </summary>
        public CharacterBody owner;
        public int index;
        public Vector3 center;
        public bool fixedPlace;
        public float radius = 6f;
        public Action<SpSphereOrb> onBroken;
        bool broken;
        float age;

        public static void CreatePrefab()
        {
            // the circling orb gets a 1.6m hurt radius and a visible ball; the core gets 6m and no
            // ball.
            prefab = Make("QuaneniaNarutoSixPathsBossSphereOrb", 1.6f, "QUANENIA_NARUTOSIXPATHS_BOSS_ORB_NAME", true);
            corePrefab = Make("QuaneniaNarutoSixPathsBossCloneCore", 6f, "QUANENIA_NARUTOSIXPATHS_BOSS_CLONE_NAME", false);
        }

        static GameObject Make(string name, float hurtRadius, string nameToken, bool looks)
        {
            // blocks until the bomb is loaded. Without it, Make returns null, the prefab stays
            // unset, and Spawn then returns null.
            var source = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Vagrant/VagrantTrackingBomb.prefab")
                .WaitForCompletion();
            if (!source)
            {
                Log.Error("the Six Paths rival: no Vagrant tracking bomb to build the sphere's orbs on");
                return null;
            }
            var prefab = PrefabAPI.InstantiateClone(source, name);
            // strip what explodes, steers, seeks or fuses, on the children too; the target component only goes
            // from the second pass on, after what depends on it is gone
            var trash = new HashSet<string>
            {
                "ProjectileSteerTowardTarget", "ProjectileTargetComponent", "ProjectileDirectionalTargetFinder",
                "ProjectileSphereTargetFinder", "ProjectileImpactExplosion", "ProjectileSimple",
                "ProjectileExplosion", "DestroyOnTimer", "ProjectileFuse", "ProjectileSingleTargetImpact",
                "ProjectileOverlapAttack", "HoverAI", "EntityStateMachine", "NetworkStateMachine",
                "CharacterDeathBehavior", "MineProximityDetonator",
            };
            for (var pass = 0; pass < 3; pass++)
            {
                foreach (var item in prefab.GetComponentsInChildren<Component>(true))
                {
                    var kind = item ? item.GetType().Name : null;
                    // the null check skips components already destroyed earlier in the same pass.
                    if (kind == null || !trash.Contains(kind) || (pass == 0 && kind == "ProjectileTargetComponent"))
                    {
                        continue;
                    }
                    UnityEngine.Object.DestroyImmediate(item, true);
                }
            }
            // the stand-in's own look goes
            foreach (var look in prefab.GetComponentsInChildren<Renderer>(true))
            {
                look.enabled = false;
            }
            var controller = prefab.GetComponent<ProjectileController>();
            if (controller)
            {
                // no ghost, by prefab or by address
                controller.ghostPrefab = null;
                // sets whichever of the two ghost fields exists by reflection, and leaves both
                // alone if neither does.
                var ghost = typeof(ProjectileController).GetField("ghostPrefabAddress")
                    ?? typeof(ProjectileController).GetField("ghostPrefabReference");
                ghost?.SetValue(controller, new AssetReferenceT<GameObject>(string.Empty));
                controller.procCoefficient = 0f;
            }
            var body = prefab.GetComponent<Rigidbody>();
            if (body)
            {
                // kinematic and without gravity, so the position written each step is not moved by
                // physics.
                body.isKinematic = true;
                body.useGravity = false;
            }
            // only colliders with a hurtbox stay, sized to the hurt radius at any scale
            foreach (var collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                if (!collider.GetComponent<HurtBox>())
                {
                    collider.enabled = false;
                    continue;
                }
                if (collider is SphereCollider sphere)
                {
                    // dividing by the scale keeps the world size; 1.6m on a transform scaled 0.5
                    // gives a local radius of 3.2.
                    sphere.radius = hurtRadius / Mathf.Max(0.01f, collider.transform.lossyScale.x);
                }
            }
            var characterBody = prefab.GetComponent<CharacterBody>();
            if (characterBody)
            {
                // the base health is replaced by Spawn's life. With no per-level health it does
                // not grow with level.
                characterBody.baseMaxHealth = 100f;
                characterBody.levelMaxHealth = 0f;
                characterBody.baseArmor = 0f;
                characterBody.baseNameToken = nameToken;
                characterBody.bodyFlags |= CharacterBody.BodyFlags.ImmuneToExecutes;
            }
            prefab.AddComponent<SpSphereOrb>();
            if (looks)
            {
                prefab.AddComponent<OrbLook>();
            }
            Content.AddProjectilePrefab(prefab);
            if (characterBody)
            {
                Content.AddCharacterBodyPrefab(prefab);
            }
            return prefab;
        }

        public static SpSphereOrb Spawn(CharacterBody boss, Vector3 center, float radius, int index, float life,
            Action<SpSphereOrb> broken, bool core = false)
        {
            var prefab = core ? corePrefab : SpSphereOrb.prefab;
            if (!NetworkServer.active || !prefab || !boss)
            {
                return null;
            }
            var made = UnityEngine.Object.Instantiate(prefab, center, Quaternion.identity);
            var orb = made.GetComponent<SpSphereOrb>();
            orb.owner = boss;
            orb.index = index;
            orb.center = center;
            orb.radius = radius;
            orb.fixedPlace = core;
            orb.onBroken = broken;
            // a core sits on the center, and other orbs start at Place(0), index × 40 degrees
            // around it.
            made.transform.position = core ? center : orb.Place(0f);
            // the orb takes the boss's team, or the monster team if he has none.
            var team = boss.teamComponent ? boss.teamComponent.teamIndex : TeamIndex.Monster;
            var filter = made.GetComponent<TeamFilter>();
            if (filter)
            {
                filter.teamIndex = team;
            }
            var teamComponent = made.GetComponent<TeamComponent>();
            if (teamComponent)
            {
                teamComponent.teamIndex = team;
            }
            var controller = made.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = boss.gameObject;
            }
            // spawned first, then its stats are recalculated with the new base health and its
            // health set to that full value, so it starts at exactly life.
            NetworkServer.Spawn(made);
            var health = made.GetComponent<HealthComponent>();
            var stats = made.GetComponent<CharacterBody>();
            if (stats)
            {
                stats.baseMaxHealth = life;
                stats.RecalculateStats();
            }
            if (health)
            {
                health.Networkhealth = health.fullHealth;
            }
            return orb;
        }

        // where it is: around the center, 40 degrees apart by index and turning slowly, alternating above and below
        Vector3 Place(float t)
        {
            // index 3 at t = 0 with radius 6 sits at 120 degrees: x = -3, z ≈ 5.2, and, being odd,
            // y = -1.8. The ring turns 25 degrees per second.
            var angle = (index * 40f + t * 25f) * Mathf.Deg2Rad;
            var height = index % 2 == 0 ? 0.6f : -0.6f;
            return center + new Vector3(Mathf.Cos(angle) * radius, height * radius * 0.5f, Mathf.Sin(angle) * radius);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active)
            {
                return;
            }
            // it does not outlive its owner
            if (!owner || !owner.healthComponent || !owner.healthComponent.alive)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            age += Time.fixedDeltaTime;
            // age only grows, so a circling orb keeps turning for as long as it lives.
            transform.position = fixedPlace ? center : Place(age);
        }

        // removed without counting as broken, with a burst if asked for
        public void Dismiss(bool burst)
        {
            // once broken or dismissed, later calls do nothing; the burst here is smaller than the
            // breaking one.
            if (broken)
            {
                return;
            }
            broken = true;
            if (burst && NarutoAssets.orbBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.orbBurstEffect, new EffectData { origin = transform.position,
                    scale = 1.5f }, true);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        // a hit that kills it breaks it: a burst, the callback, and it is gone
        public void OnTakeDamageServer(DamageReport report)
        {
            var health = base.GetComponent<HealthComponent>();
            // only the hit that leaves it dead acts, and the flag stops a second report from
            // breaking it again.
            if (broken || !health || health.alive)
            {
                return;
            }
            broken = true;
            if (NarutoAssets.orbBurstEffect)
            {
                EffectManager.SpawnEffect(NarutoAssets.orbBurstEffect, new EffectData { origin = transform.position,
                    scale = 2.5f }, true);
            }
            try
            {
                // a callback that throws is logged, so the orb is still destroyed.
                onBroken?.Invoke(this);
            }
            catch (Exception error)
            {
                Log.Error("the sphere's orb: " + error);
            }
            UnityEngine.Object.Destroy(gameObject);
        }

        // its visible ball
        class OrbLook : MonoBehaviour
        {
            void Start()
            {
                // added only to the circling orbs, whose own renderers were all turned off.
                SpVfx.Ball(SpVfx.Look.Orb, transform, 1.4f);
            }
        }
    }
}
