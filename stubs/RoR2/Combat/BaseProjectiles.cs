// Stand-in only: the base game's projectile prefabs that the sources clone (the Bandit shiv and the
// Vagrant tracking bomb), built in code once on first ask and kept as inert assets under
// StandIn.Engine.AssetRoot. Their rigidbodies move without physical collisions: the projectile
// controller's own sweep finds the contacts (world and hurtboxes), as the game's layer matrix would.
using System.Collections.Generic;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace StandIn
{
    public static class BaseProjectiles
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        // The prefab of that name ("Bandit2ShivProjectile", "VagrantTrackingBomb"), else null.
        public static GameObject Get(string name)
        {
            if (prefabs.TryGetValue(name, out GameObject prefab) && prefab) return prefab;
            prefab = name == "Bandit2ShivProjectile" ? Shiv() : name == "VagrantTrackingBomb" ? TrackingBomb() : null;
            if (prefab) prefabs[name] = prefab;
            return prefab;
        }

        private static GameObject Projectile(string name, float radius, float speed, float lifetime, bool gravity)
        {
            GameObject prefab = BaseGame.Asset(name, null, LayerIndex.projectile.intVal);
            prefab.AddComponent<NetworkIdentity>();
            Rigidbody body = prefab.AddComponent<Rigidbody>();
            body.useGravity = gravity;
            body.detectCollisions = false;
            prefab.AddComponent<SphereCollider>().radius = radius;
            prefab.AddComponent<TeamFilter>();
            prefab.AddComponent<ProjectileController>();
            prefab.AddComponent<ProjectileDamage>();
            ProjectileSimple simple = prefab.AddComponent<ProjectileSimple>();
            simple.desiredForwardSpeed = speed;
            simple.lifetime = lifetime;
            return prefab;
        }

        private static GameObject Shiv()
        {
            GameObject prefab = Projectile("Bandit2ShivProjectile", 0.3f, 80f, 5f, true);
            GameObject ghost = BaseGame.Asset("Bandit2ShivGhost", null);
            ghost.AddComponent<ProjectileGhostController>();
            ghost.AddComponent<VFXAttributes>();
            prefab.GetComponent<ProjectileController>().ghostPrefab = ghost;
            prefab.AddComponent<ProjectileSingleTargetImpact>();
            prefab.AddComponent<ProjectileStickOnImpact>();
            return prefab;
        }

        // A projectile that is also a small body with health and a hurtbox, so attacks can shoot it down.
        private static GameObject TrackingBomb()
        {
            GameObject prefab = Projectile("VagrantTrackingBomb", 1f, 20f, 15f, false);
            prefab.AddComponent<ProjectileImpactExplosion>();
            GameObject model = BaseGame.Asset("mdlVagrantTrackingBomb", prefab.transform);
            prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
            prefab.AddComponent<TeamComponent>();
            prefab.AddComponent<HealthComponent>();
            CharacterBody body = prefab.AddComponent<CharacterBody>();
            body.baseNameToken = "VAGRANTTRACKINGBOMB_BODY_NAME";
            body.baseMaxHealth = 100f;
            body.levelMaxHealth = 30f;
            GameObject hurtBoxObject = BaseGame.Asset("Hurtbox", model.transform, LayerIndex.entityPrecise.intVal);
            hurtBoxObject.AddComponent<SphereCollider>().radius = 1f;
            BaseGame.MainHurtBox(prefab, model, hurtBoxObject);
            return prefab;
        }
    }
}
