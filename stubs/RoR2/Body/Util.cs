// Stand-in for Risk of Rain 2's Util helpers and LayerIndex (the game can't be had here): sounds
// through AkSoundEngine, crit rolls, body names, raycasts that skip the caster's own colliders, and
// the game's fixed layer numbers and masks.
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public struct LayerIndex
    {
        public static class CommonMasks
        {
            public static readonly LayerMask bullet = world.mask | entityPrecise.mask;
        }

        public int intVal;

        public LayerMask mask => intVal >= 0 ? 1 << intVal : 0;

        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
        public static readonly LayerIndex entityPrecise = new LayerIndex { intVal = 12 };
        public static readonly LayerIndex projectile = new LayerIndex { intVal = 14 };
        public static readonly LayerIndex ragdoll = new LayerIndex { intVal = 15 };
    }

    public static class Util
    {
        // Stand-in only: a GameObject's name as the record shows it.
        internal static string CleanName(GameObject gameObject)
        {
            return gameObject ? gameObject.name.Replace("(Clone)", "") : "null";
        }

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            return string.IsNullOrEmpty(soundString) ? 0u : AkSoundEngine.PostEvent(soundString, gameObject);
        }

        /// <summary>
        /// attackSpeedStat is ignored in this stub, so the sound plays the same at every attack
        /// speed; the game also passes the attack speed on to the sound engine for the playing
        /// sound.
        /// </summary>
        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat)
        {
            return PlaySound(soundString, gameObject);
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            return gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        }

        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            return !networkIdentity || networkIdentity.hasAuthority || NetworkServer.active;
        }

        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f)
            {
                return false;
            }
            int rolls = Mathf.CeilToInt(Mathf.Abs(luck));
            bool result = UnityEngine.Random.Range(0f, 100f) <= percentChance;
            for (int i = 0; i < rolls; i++)
            {
                bool again = UnityEngine.Random.Range(0f, 100f) <= percentChance;
                result = luck > 0f ? result || again : result && again;
            }
            return result;
        }

        /// <summary>
        /// The master's luck is not read in this stub, so this always rolls with zero luck; the
        /// game uses the master's luck when a master is given.
        /// </summary>
        public static bool CheckRoll(float percentChance, CharacterMaster master)
        {
            return CheckRoll(percentChance, 0f, master);
        }

        public static string GetBestBodyName(GameObject bodyObject)
        {
            CharacterBody body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? body.GetDisplayName() : bodyObject ? bodyObject.name : "???";
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return forward.sqrMagnitude > Mathf.Epsilon ? Quaternion.LookRotation(forward) : Quaternion.identity;
        }

        // The nearest hit that is not one of the body's own colliders or hurt boxes.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit hit in hits)
            {
                HurtBox hurtBox = hit.collider.GetComponent<HurtBox>();
                GameObject owner = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.gameObject : null;
                if (owner != bodyObject && !hit.collider.transform.IsChildOf(bodyObject.transform))
                {
                    hitInfo = hit;
                    return true;
                }
            }
            hitInfo = default;
            return false;
        }
    }
}
