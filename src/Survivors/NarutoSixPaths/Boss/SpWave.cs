using R2API;
using RoR2;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace NarutoSixPathsMod.Survivors.NarutoSixPaths.Boss
{
    // a ground wave: a front that moves out from where it started, in a ring or a sector, and hits what it reaches
    // once until it has run its reach.
    public class SpWave : MonoBehaviour
    {
        CharacterBody owner;
        Vector3 apex;
        Vector3 forward;
        float halfAngle;
        float reach;
        float damage;
        float age, nextSplash;
        HashSet<HealthComponent> struck;

        // a wave 45m out, shown ahead for as long as it takes to run; what was already hit stays spared
        public static void Begin(CharacterBody owner, Vector3 apex, Vector3 forward, float halfAngle, HashSet<HealthComponent> already)
        {
            if (!NetworkServer.active || !owner)
            {
                return;
            }
            var wave = new GameObject("NarutoSixPathsBossWave").AddComponent<SpWave>();
            wave.owner = owner;
            wave.apex = apex;
            forward.y = 0f;
            // The direction is flattened, and a vertical or zero one falls back to world forward.
            wave.forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
            wave.halfAngle = halfAngle;
            wave.reach = SixPathsBossValues.waveReach;
            wave.damage = SixPathsBossValues.waveDamage;
            wave.struck = already ?? new HashSet<HealthComponent>();
            var shown = SixPathsBossValues.waveReach / SixPathsBossValues.waveSpeed;
            if (halfAngle >= 179f)
            {
                SpVfx.Warn(SpVfx.Shape.Ring, apex, wave.forward, SixPathsBossValues.waveReach, shown, SpVfx.gold, 3f, null, 0f);
                return;
            }
            SpVfx.Warn(SpVfx.Shape.Sector, apex, wave.forward, SixPathsBossValues.waveReach, shown, SpVfx.gold, halfAngle, null, 0f);
        }

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            var front = age * SixPathsBossValues.waveSpeed;
            // Gone once the front passes 46m or the owner is gone.
            if (front > reach + 1f || !owner)
            {
                Destroy(gameObject);
                return;
            }
            SpStrike.Hit(owner, body =>
            {
                var flat = SpStrike.Flat(body.footPosition - apex);
                var distance = flat.magnitude;
                // The band runs from 3m behind the front to 1m plus the body's radius ahead. The
                // struck set keeps each target to one hit.
                if (distance < front - SixPathsBossValues.waveDepth || distance > front + 1f + body.radius)
                {
                    return false;
                }
                // Within 1m of the apex the angle is not checked, since the direction there is
                // unreliable.
                if (halfAngle < 179f && distance > 1f && Vector3.Angle(forward, flat) > halfAngle)
                {
                    return false;
                }
                // only what stands near the ground and near the wave's own height
                return body.footPosition.y - SpStrike.Ground(body.footPosition, 0.5f, 12f).y < SixPathsBossValues.waveJump
                    && Mathf.Abs(body.footPosition.y - apex.y) < 8f;
            }, damage, SpStrike.Away(apex, 1400f, 700f), DamageTypeCombo.Generic, 0.5f, struck, null);
            if (age < nextSplash || !NarutoAssets.hammerBurstEffect)
            {
                return;
            }
            // Splashes at most every quarter second. Without the effect none are shown.
            nextSplash = age + 0.25f;
            var points = halfAngle >= 179f ? 8 : 4;
            for (var index = 0; index < points; index++)
            {
                // a full circle spins as it goes, where a sector's points just walk its edge
                var turn = halfAngle >= 179f ? 360f * index / points + age * 40f
                    : Mathf.Lerp(-halfAngle, halfAngle, (index + 0.5f) / points);
                var at = SpStrike.Ground(apex + Quaternion.AngleAxis(turn, Vector3.up) * forward * front, 4f, 10f);
                EffectManager.SpawnEffect(NarutoAssets.hammerBurstEffect, new EffectData { origin = at, scale = 2.5f }, true);
            }
        }
    }
}
